using System;
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.Constantes;

namespace Brimeno.Inner.Bilhetes
{
    public class BilheteOfflinePadraoLivre : BilhetesAbstract
    {
        private static BilheteOfflinePadraoLivre item;

        public static BilheteOfflinePadraoLivre getInstance()
        {
            if (item == null)
                item = new BilheteOfflinePadraoLivre();

            return item;
        }

        /// <summary>
        /// Passes the 16 bytes from index 7 as the ticket, so the packet needs at least 23 bytes. A
        /// shorter one throws inside the copy, is logged and returns false.
        /// </summary>
        public override bool Verificar(byte[] pacote, InnerClient innerAtual)
        {
            try {
				var pacoteIntermediario = new byte[16];
				Array.Copy(pacote, 7, pacoteIntermediario, 0, 16);
				bool liberado = false;

				Equipamento.getInstanceInnerInterface ().RaiseTicket (innerAtual.NumeroInner, pacoteIntermediario, ref liberado);

				// A response with data 6 goes back only when the handler released the ticket.
				if (liberado) {
					innerAtual.SendResponse (innerAtual.NumeroInner, pacote [3], 6);
				}

				// Retorna true, indicando que o bilhete foi processado corretamente.
				return true;
			} catch (Exception error) {
                // Gera log de erro e retorna false indicando que o bilhete não foi processado.
                Utils.GravarErros(error);
				return false;
			}
		}
	}
}
