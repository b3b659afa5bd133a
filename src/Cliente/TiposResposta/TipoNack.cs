/*
 * Handles a NACK reply by raising the NACK event with the refused command taken from byte 3. It
 * then clears the outgoing buffer and sets the timeout counter to -1.
 */
namespace Brimeno.Inner.TiposResposta
{
    /// <summary>
    /// Resposta NACK (15 15 00 CMD 00): o Inner recusou o comando
    /// </summary>
    public class TipoNack : TipoAck
    {
        private static TipoNack nack;

        public static new TipoNack getInstance()
        {
            if (nack == null)
                nack = new TipoNack();

            return nack;
        }

        public override bool Processar(byte[] pacote, ref Comunicacao.InnerClient innerAtual)
        {
            Comunicacao.Equipamento.getInstanceInnerInterface().
                RaiseNack(innerAtual.NumeroInner, pacote[3]);

            innerAtual.PacoteDados.BufferSaida.Limpar();
            innerAtual.CountTimeout = -1;
            return true;
        }
    }
}
