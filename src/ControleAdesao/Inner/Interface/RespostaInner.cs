namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Entidade que registra a resposta de um INNER a um comando.
    /// </summary>
    public class RespostaInner
    {
        /// <summary>
        /// Tipos de resposta do INNER.
        /// </summary>
        public enum Respostas
        {
            ACK,
            NACK,
            Data,
            Timeout
        }

        private int numeroInner;
        private byte comando;
        private byte[] pacote;
        private Respostas resposta;

        public int NumeroInner
        {
            get { return numeroInner; }
            set { numeroInner = value; }
        }

        public byte Comando
        {
            get { return comando; }
            set { comando = value; }
        }

        public byte[] Pacote
        {
            get { return pacote; }
            set { pacote = value; }
        }

        public Respostas Resposta
        {
            get { return resposta; }
            set { resposta = value; }
        }
    }
}
