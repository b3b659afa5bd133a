/*
 * The Receiving state belongs to an Inner that has been asked for data. A NACK or a data packet
 * returns the Inner to Pronto; any other response type is ignored. The payload of a data packet,
 * from byte 7 on, is raised through RaiseData together with the expected command. Tickets are
 * handed to Pronto's logic.
 */
using System;
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.TiposResposta;

namespace Brimeno.Inner.Estados
{
    /// <summary>
    /// Estado do Inner ao qual foram pedidos dados
    /// </summary>
    public class Recepcao : EstadoClienteAbstract
    {
        private static Recepcao estado;

        public static Recepcao getInstance()
        {
            if (estado == null)
                estado = new Recepcao();

            return estado;
        }

        /// <summary>
        /// Entrega os dados (a partir do byte 7) pelo evento Data, ou trata o NACK
        /// </summary>
        public override bool ProcessarPacote(byte[] pacote, ref InnerClient innerCliente, TipoRespostaAbstract tipoResposta)
        {
            if (tipoResposta is TipoNack)
            {
                // The state is reset before the NACK is processed, so the Inner is ready again
                // whatever Processar returns.
                Equipamento.getInstanceInners()[innerCliente.NumeroInner].Estado = Pronto.getInstance();
                return tipoResposta.Processar(pacote, ref innerCliente);
            }

            // Other response types, or packets shorter than 7 bytes, return false and leave the
            // Inner in Recepcao.
            if (!(tipoResposta is TipoDados) || pacote.Length < 7)
                return false;

            // A 10-byte packet yields 3 bytes of data (indices 7 to 9); a 7-byte packet yields an
            // empty array.
            var dados = new byte[pacote.Length - 7];
            Array.Copy(pacote, 7, dados, 0, dados.Length);

            innerCliente.CountTimeout = -1;
            // Switching to Pronto before raising the event means a handler that sends a new
            // command finds the Inner already ready.
            Equipamento.getInstanceInners()[innerCliente.NumeroInner].Estado = Pronto.getInstance();
            Equipamento.getInstanceInnerInterface().RaiseData(innerCliente.NumeroInner, innerCliente.ComandoEsperado, dados);
            return true;
        }

        /// <summary>
        /// Tickets that arrive while data is awaited are still handled.
        /// </summary>
        public override bool VerificaBilhete(byte[] pacote, InnerClient innerCliente)
        {
            return Pronto.getInstance().VerificaBilhete(pacote, innerCliente);
        }
    }
}
