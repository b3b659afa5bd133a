using System.Collections.Generic;

namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Coleção dos pacotes (bilhetes e dados) de cada INNER, pelo seu número.
    /// </summary>
    public class CollectionClients
    {
        private Dictionary<int, CollectionClient> clientes = new Dictionary<int, CollectionClient>();

        /// <summary>
        /// Adiciona (ou substitui) a coleção de pacotes do INNER informado.
        /// </summary>
        /// <param name="cliente">Coleção de pacotes do INNER.</param>
        /// <param name="numeroInner">Número do INNER.</param>
        public void Adicionar(CollectionClient cliente, int numeroInner)
        {
            lock (clientes)
            {
                clientes[numeroInner] = cliente;
            }
        }

        /// <summary>
        /// Retorna a coleção de pacotes do INNER informado.
        /// </summary>
        /// <param name="numeroInner">Número do INNER.</param>
        /// <returns>A coleção, ou null caso o INNER não esteja na lista.</returns>
        public CollectionClient Item(int numeroInner)
        {
            lock (clientes)
            {
                CollectionClient cliente;
                return clientes.TryGetValue(numeroInner, out cliente) ? cliente : null;
            }
        }
    }
}
