/*
 * The Transmitting state handles an Inner that has received a command and must answer. A Long ACK
 * is processed while the Inner stays in this state. An ACK returns the Inner to Pronto and is then
 * processed. Every other response, NACK included, returns false, and tickets go to Pronto.
 */
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.TiposResposta;

namespace Brimeno.Inner.Estados
{
    /// <summary>
    /// Estado do Inner que recebeu um comando e deve responder ACK, NACK ou Long ACK
    /// </summary>
    public class Transmissao : EstadoClienteAbstract
    {
        private static Transmissao estado;

        public static Transmissao getInstance()
        {
            if (estado == null)
                estado = new Transmissao();

            return estado;
        }

        public override bool ProcessarPacote(byte[] pacote, ref InnerClient innerCliente, TipoRespostaAbstract tipoResposta)
        {
            // No state change follows a Long ACK, so a later ACK is still accepted here.
            if (tipoResposta is TipoLongAck)
                return tipoResposta.Processar(pacote, ref innerCliente);

            if (!(tipoResposta is TipoAck))
                return false;

            // Moving to Pronto happens before Processar runs, so the Inner is ready even if
            // processing fails.
            Equipamento.getInstanceInners()[innerCliente.NumeroInner].Estado = Pronto.getInstance();
            return tipoResposta.Processar(pacote, ref innerCliente);
        }

        public override bool VerificaBilhete(byte[] pacote, InnerClient innerCliente)
        {
            return Pronto.getInstance().VerificaBilhete(pacote, innerCliente);
        }
    }
}
