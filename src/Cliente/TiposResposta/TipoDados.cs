/*
 * Treats any frame not sorted as an acknowledgement as a data frame whose first two bytes give its
 * total length. Only complete frames that belong to this connection's inner are handed back, and
 * Processar accepts everything.
 */
using System;
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.Constantes;

namespace Brimeno.Inner.TiposResposta
{
    public class TipoDados : TipoRespostaAbstract
    {
        private static TipoDados dados;

        public static TipoDados getInstance()
        {
            if (dados == null)
                dados = new TipoDados();

            return dados;
        }

        public override byte[] TratarPacoteRecebido(ref byte[] pacote, InnerClient innerCliente)
        {
            var retorno = new byte[0];
            if (ValidarNumeroInner(pacote, innerCliente))
            {
                // Big-endian length of the whole frame, header included: bytes 0x01, 0x2C give
                // 300. If fewer bytes have arrived, an empty array is returned and LerPacote waits
                // for more data.
                var tamanho = (pacote[1] + (pacote[0] * 256));
                if (!(tamanho > pacote.Length))
                {
                    Array.Resize(ref retorno, tamanho);
                    Array.Copy(pacote, 0, retorno, 0, tamanho);
                }
            }

            return retorno;
        }

        private bool ValidarNumeroInner(byte[] pacote, InnerClient innerCliente)
        {
            if (innerCliente.NumeroInner != Constante.INNER_INVALIDO)
            {
                // Byte 2 must equal the inner number minus one, taken directly or modulo 100.
                // Inner 3 accepts 2, and inner 103 accepts 2 or 102; an invalid number skips the
                // check.
                if (pacote[2] != (innerCliente.NumeroInner % 100 - 1) && pacote[2] != innerCliente.NumeroInner - 1)
                    return false;
            }
            return true;
        }

        public override bool Processar(byte[] pacote, ref InnerClient innerAtual)
        {
            return true;
        }
    }
}
