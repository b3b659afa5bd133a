using System;

namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Classe abstrata de evento
    /// </summary>
    public class Evento : EventArgs
    {
        private int numeroInner;
        private byte[] pacote;

        /// <summary>
        /// Número do Inner que ocorreu o evento
        /// </summary>
        public int NumeroInner
        {
            get { return numeroInner; }
            set { numeroInner = value; }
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

    /// <summary>
    /// Evento de conexão (Inner identificado)
    /// </summary>
    public class Connected : Evento
    {
        public Connected(int numeroInner)
        {
            NumeroInner = numeroInner;
        }
    }

    /// <summary>
    /// Evento de desconexão
    /// </summary>
    public class Disconnected : Evento
    {
        public Disconnected(int numeroInner)
        {
            NumeroInner = numeroInner;
        }
    }

    /// <summary>
    /// Evento do tipo ACK
    /// </summary>
    public class Ack : Evento
    {
        /// <summary>
        /// For an ACK, Comando is byte 3 of the received reply.
        /// </summary>
        private byte comando;

        public byte Comando
        {
            get { return comando; }
            set { comando = value; }
        }

        public Ack(int numeroInner, byte comando)
        {
            NumeroInner = numeroInner;
            this.comando = comando;
        }
    }

    /// <summary>
    /// Evento de bilhete enviado pelo Inner
    /// </summary>
    public class Ticket : Evento
    {
        private bool liberado;

        /// <summary>
        /// Indica que o bilhete foi liberado e deve ser confirmado ao Inner
        /// </summary>
        public bool Liberado
        {
            get { return liberado; }
            set { liberado = value; }
        }

        public Ticket(int numeroInner, byte[] pacote)
        {
            NumeroInner = numeroInner;
            Pacote = pacote;
        }
    }
}
