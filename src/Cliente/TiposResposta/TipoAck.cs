/*
 * Handles the five-byte acknowledgement frame. TratarPacoteRecebido copies the first five bytes of
 * the receive buffer as the frame. Processar raises an Ack event with byte 3 as the command,
 * empties the connection's output buffer, and sets its timeout counter to -1 so the timer stops
 * counting. EventoAck simply holds an inner number and a command.
 */
using System;

namespace Brimeno.Inner.TiposResposta
{
    public class TipoAck : TipoRespostaAbstract
    {
        private static TipoAck ack;

        public static TipoAck getInstance()
        {
            if (ack == null)
                ack = new TipoAck();

            return ack;
        }

        public override bool Processar(byte[] pacote, ref Comunicacao.InnerClient innerAtual)
        {
            Comunicacao.Equipamento.getInstanceInnerInterface().
                RaiseAck(innerAtual.NumeroInner, pacote[3]);

            innerAtual.PacoteDados.BufferSaida.Limpar();
            innerAtual.CountTimeout = -1;
            return true;
        }

        public override byte[] TratarPacoteRecebido(ref byte[] pacote, Comunicacao.InnerClient innerCliente)
        {
            const int tamanhoAck = 5;
            var retorno = new byte[tamanhoAck];

            Array.Copy(pacote, 0, retorno, 0, tamanhoAck);

            return retorno;
        }
    }

    public class EventoAck
    {
        private int numeroInner;

        public int NumeroInner
        {
            get { return numeroInner; }
            set { numeroInner = value; }
        }

        private byte valorComando;

        public byte comando
        {
            get { return valorComando; }
            set { valorComando = value; }
        }
    }
}
