/*
 * The Ready state handles an identified Inner with no command pending. Here ProcessarPacote
 * accepts no response. VerificaBilhete picks the ticket handler from byte 3 of the packet (207
 * online, 204 offline) and, for offline tickets, from byte 4. Recepcao and Transmissao delegate
 * their ticket handling to this instance.
 */
using Brimeno.Inner.Bilhetes;
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.TiposResposta;

namespace Brimeno.Inner.Estados
{
    /// <summary>
    /// Estado do Inner identificado, sem comando pendente
    /// </summary>
    public class Pronto : EstadoClienteAbstract
    {
        private static Pronto estado;

        /// <summary>
        /// Lazily creates one shared instance. The class keeps no per-Inner fields, so all Inners
        /// in this state use the same object.
        /// </summary>
        public static Pronto getInstance()
        {
            if (estado == null)
                estado = new Pronto();

            return estado;
        }

        public override bool ProcessarPacote(byte[] pacote, ref InnerClient innerCliente, TipoRespostaAbstract tipoResposta)
        {
            // With no command pending, every response packet is left unhandled.
            return false;
        }

        /// <summary>
        /// Trata os bilhetes: online (comando 207) e offline (comando 204, padrão do cartão no byte 4)
        /// </summary>
        public override bool VerificaBilhete(byte[] pacote, InnerClient innerCliente)
        {
            // Bytes 3 and 4 are read below, so at least 5 bytes are needed; a 4-byte packet
            // returns false.
            if (pacote.Length < 5)
                return false;

            switch (pacote[3])
            {
                case 207:
                    return BilheteOnline.getInstance().Verificar(pacote, innerCliente);

                case 204:
                    // Byte 4 equal to 1 selects the Livre handler; any other value falls through
                    // to the Brimeno handler.
                    if (pacote[4] == 1)
                        return BilheteOfflinePadraoLivre.getInstance().Verificar(pacote, innerCliente);
                    return BilheteOfflinePadraoBrimeno.getInstance().Verificar(pacote, innerCliente);

                default:
                    return false;
            }
        }
    }
}
