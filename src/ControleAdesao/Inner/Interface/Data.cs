namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Entidade que registra o comando, o numero do INNER que mandou o Data e os dados.
    /// </summary>
    public class Data : Evento
    {
        private byte comando;

        public byte Comando
        {
            get { return comando; }
            set { comando = value; }
        }

        /// <summary>
        /// Comando ties this event to the request it answers; handlers match on it together with
        /// NumeroInner.
        /// </summary>
        public Data(int numeroInner, byte comando, byte[] pacote)
        { 
            this.NumeroInner = numeroInner;
            this.Comando = comando;
            this.Pacote = pacote;
        }
    }
}
