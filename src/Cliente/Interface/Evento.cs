using System;

namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Classe abstrata de evento
    /// </summary>
    public class Evento : EventArgs
    {
        private int numerInner;
        private byte[] pacote;

        /// <summary>
        /// Número do Inner que ocorreu o evento
        /// </summary>
        public int NumeroInner
        {
            get { return numerInner; }
            set { numerInner = value; }
        }

        /// <summary>
        /// Dados do inner
        /// </summary>
        public byte[] Pacote
        {
            get { return pacote; }
            set { pacote = value; }
        }
    }

    /// <summary>
    /// Evento do tipo NACK
    /// </summary>
    public class Nack : Evento
    {
        private byte comando;

        public byte Comando
        {
            get { return comando; }
            set { comando = value; }
        }

        public Nack(int numeroInner, byte comando)
        {
            NumeroInner = numeroInner;
            this.comando = comando;
        }
    }
}
