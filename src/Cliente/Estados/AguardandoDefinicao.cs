/*
 * Handles the Inner's reply to the identification request: a data frame for command 216 files the
 * connection under the Inner's number and puts it in the ready state, while any other packet is
 * left unconsumed. One shared instance serves every connection.
 */
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.TiposResposta;

namespace Brimeno.Inner.Estados
{
    /// <summary>
    /// Estado do Inner que aguarda a resposta da identificação (comando 216)
    /// </summary>
    public class AguardandoDefinicao : EstadoClienteAbstract
    {
        private static AguardandoDefinicao estado;

        public static AguardandoDefinicao getInstance()
        {
            if (estado == null)
                estado = new AguardandoDefinicao();

            return estado;
        }

        /// <summary>
        /// Registra o Inner pelo número que veio na identificação
        /// </summary>
        public override bool ProcessarPacote(byte[] pacote, ref InnerClient innerCliente, TipoRespostaAbstract tipoResposta)
        {
            if (!(tipoResposta is TipoDados) || pacote.Length < 4 || pacote[3] != 216)
                return false;

            // Byte 2 carries the Inner number minus one, so a frame with 11 there registers Inner
            // 12.
            int numeroInner = pacote[2] + 1;
            innerCliente.NumeroInner = numeroInner;

            lock (Equipamento.getInstanceInners())
            {
                // Dropping any entry with the same number first lets an Inner that reconnects
                // replace its old connection.
                Equipamento.getInstanceInners().Remove(numeroInner);
                innerCliente.AdicionarCliente(numeroInner);
                Equipamento.getInstanceInners()[numeroInner].Estado = Pronto.getInstance();
            }
            // A socket error recorded earlier for this number no longer applies once it has
            // identified.
            Equipamento.getInstanceErrosSocket().Remove(numeroInner);

            Equipamento.getInstanceInnerInterface().RaiseConnected(numeroInner);
            return true;
        }

        public override bool VerificaBilhete(byte[] pacote, InnerClient innerCliente)
        {
            return false;
        }
    }
}
