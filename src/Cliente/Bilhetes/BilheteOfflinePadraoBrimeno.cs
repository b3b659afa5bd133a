/*
 * Handles one ticket layout from a controller. It builds a ten-byte ticket from fixed offsets of
 * the raw packet and raises it through the shared inner interface. When the handler sets liberado,
 * it answers with the packet's byte 3 and the value 6.
 */
using System;
using Brimeno.Inner.Comunicacao;

namespace Brimeno.Inner.Bilhetes
{
	public class BilheteOfflinePadraoBrimeno : BilhetesAbstract
	{
		private static BilheteOfflinePadraoBrimeno item;

		public static BilheteOfflinePadraoBrimeno getInstance ( ) {
			if( item == null )
				item = new BilheteOfflinePadraoBrimeno( );

			return item;
		}

        public override bool Verificar ( byte[] pacote , InnerClient innerAtual )
		{
			try {
				byte[] pacoteIntermediario = new byte[10];
                Array.Copy ( pacote , 7, pacoteIntermediario , 0 , 10 );

                // Positions 6 to 9 are overwritten, so the ticket is pacote[7..12] followed by
                // pacote[19..22]. Packets shorter than 23 bytes throw and end in the catch, which
                // returns false.
                pacoteIntermediario[6] = pacote[19];
                pacoteIntermediario[7] = pacote[20];
                pacoteIntermediario[8] = pacote[21];
                pacoteIntermediario[9] = pacote[22];

				bool liberado = false;
				Equipamento.getInstanceInnerInterface ().RaiseTicket (innerAtual.NumeroInner, pacoteIntermediario, ref liberado);

				if( liberado ) {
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
