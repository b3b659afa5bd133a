/*
 * Contract for ticket handlers that take a raw packet and its connection.
 */
using Brimeno.Inner.Comunicacao;

namespace Brimeno.Inner.Bilhetes
{
    public abstract class BilhetesAbstract
    {
        public abstract bool Verificar(byte[] pacote, InnerClient innerAtual);
    }
}
