/*
 * Response-type contract: TratarPacoteRecebido cuts one frame from the buffer head; Processar acts
 * on it.
 */
namespace Brimeno.Inner.TiposResposta
{
    public abstract class TipoRespostaAbstract
    {
        public abstract byte[] TratarPacoteRecebido(ref byte[] pacote,
                                                    Comunicacao.InnerClient innerCliente);

        public abstract bool Processar(byte[] pacote, ref Comunicacao.InnerClient innerAtual);
    }
}
