/*
 * Answers a long acknowledgement from an INNER by sending it the next queued block.
 * TratarPacoteRecebido trims the received packet to its first 7 bytes. Processar takes the head of
 * the inner's output buffer, notifies observers and sends it over the inner's socket, dequeues it,
 * resets the countdown and puts the inner back into the transmission state.
 */
using System;
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.Estados;
using Brimeno.Inner.Interface;

namespace Brimeno.Inner.TiposResposta
{
    public class TipoLongAck : TipoRespostaAbstract
    {
        private static TipoLongAck longAck;

        /// <summary>
        /// Builds the shared instance on the first call and returns that same one on later calls.
        /// </summary>
        public static TipoLongAck getInstance()
        {
            if (longAck == null)
            {
                longAck = new TipoLongAck();
            }
            return longAck;
        }

        public override byte[] TratarPacoteRecebido(ref byte[] pacote, InnerClient innerCliente)
        {
            int tamanhoLongAck = 7;
            byte[] tratadoPacote = new byte[tamanhoLongAck];

            // Throws if the received packet holds fewer than 7 bytes.
            Array.Copy(pacote, 0, tratadoPacote, 0, tamanhoLongAck);
            return tratadoPacote;
        }

        /// <summary>
        /// Envia um Long ACK para o INNER dizendo que continua enviando o buffer de dados.
        /// </summary>
        public override bool Processar(byte[] pacote, ref InnerClient innerAtual)
        {
            if (innerAtual.PacoteDados.BufferSaida.Count() > 0)
            {
                innerAtual.NotificarObserver(innerAtual.PacoteDados.BufferSaida.Item(0), "E", DateTime.Now);

                Equipamento.getInstanceInners()[innerAtual.NumeroInner].Cliente.Client.Send(innerAtual.PacoteDados.BufferSaida.Item(0));

                innerAtual.PacoteDados.BufferSaida.Remover(0);

                // Tempo de Espera para enviar o próximo bloco do buffer
                if (innerAtual.PacoteDados.BufferSaida.Count() > 0)
                {
                    innerAtual.CountTimeout = Equipamento.getInstanceInnerInterface().TimeoutDelay;
                }
                else
                {
                    // The last block gets extra time proportional to the bytes sent; for example,
                    // a delay of 100 and 5000 bytes gives 100 + 100 = 200.
                    innerAtual.CountTimeout = Convert.ToInt64((Equipamento.getInstanceInnerInterface().TimeoutDelay) + (innerAtual.TamanhoBytesEnviados * 0.02));
                }

                Equipamento.getInstanceInners()[innerAtual.NumeroInner].Estado = Transmissao.getInstance();
            }
            // Returns false whether or not a block was sent.
            return false;
        }
    }
}
