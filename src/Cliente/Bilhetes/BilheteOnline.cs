using System;
using System.Net.Sockets;
using Brimeno.Inner.Comunicacao;

namespace Brimeno.Inner.Bilhetes
{
    public class BilheteOnline : BilhetesAbstract
    {
        private static BilheteOnline item;

        public static BilheteOnline getInstance()
        {
            if (item == null)
                item = new BilheteOnline();

            return item;
        }

        /// <summary>
        /// The ticket is every byte after index 7. The response is sent before RaiseTicket and
        /// whatever value liberado gets. A packet shorter than 7 bytes throws, is logged and
        /// returns false.
        /// </summary>
        public override bool Verificar(byte[] pacote, InnerClient innerAtual)
        {
            try {
				byte[] bilheteInicio = new byte[pacote.Length - 7];
				Array.Copy(pacote, 7, bilheteInicio, 0, pacote.Length - 7);
				bool liberado = false;

				innerAtual.SendResponse (innerAtual.NumeroInner, pacote [3], 6);
				Equipamento.getInstanceInnerInterface ().RaiseTicket (innerAtual.NumeroInner, bilheteInicio, ref liberado);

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
