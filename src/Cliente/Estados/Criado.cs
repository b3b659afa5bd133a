/*
 * State of a newly connected Inner before identification is requested: it consumes no packet and
 * confirms no ticket, since both methods always return false.
 */
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.TiposResposta;

namespace Brimeno.Inner.Estados
{
    /// <summary>
    /// Estado do Inner recém conectado, antes do pedido de identificação
    /// </summary>
    public class Criado : EstadoClienteAbstract
    {
        private static Criado estado;

        public static Criado getInstance()
        {
            if (estado == null)
                estado = new Criado();

            return estado;
        }

        public override bool ProcessarPacote(byte[] pacote, ref InnerClient innerCliente, TipoRespostaAbstract tipoResposta)
        {
            return false;
        }

        public override bool VerificaBilhete(byte[] pacote, InnerClient innerCliente)
        {
            return false;
        }
    }
}
