using System.Collections.Generic;

namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Classe para criação de coleção de Bytes, para envio e processamento de informações
    /// </summary>
    public class Collection
    {
        private List<byte[]> envelope;

        /// <summary>
        /// Construtor padrão que inicia a classe
        /// </summary>
        public Collection()
        {
            envelope = new List<byte[]>();
        }

        /// <summary>
        /// Adiciona um novo pacote na coleção
        /// </summary>
        /// <param name="pacote">Dados a serem adicionados na coleção</param>
        public void Adicionar(byte[] pacote)
        {
            lock (envelope)
            {
                envelope.Add(pacote);
            }
        }

        /// <summary>
        /// Remove um pacote da coleção, no índice informado
        /// </summary>
        /// <param name="index">Índice a ser removido</param>
        public void Remover(int index)
        {
            try
            {
                lock (envelope)
                {
                    // Remove matches by reference and takes the first occurrence. If the same
                    // array was added more than once, the earliest copy goes.
                    envelope.Remove(envelope[index]);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Quantidade de pacotes na coleção, podendo ser utilizado em um loop
        /// </summary>
        /// <returns>Quantidade de pacotes na coleção</returns>
        public long Count()
        {
            lock (envelope)
            {
                return envelope.Count;
            }
        }

        /// <summary>
        /// Retorna um elemento através de seu índice na coleção
        /// </summary>
        /// <param name="index">Índice do elemento na coleção</param>
        /// <returns>Elemento em formato de bytes. Caso seja inválido ele retorna um pacote (Byte[1]) que não tem utilidade</returns>
        public byte[] Item(int index)
        {
            lock (envelope)
            {
                try
                {
                    return envelope[index];
                }
                catch
                {
                    // An invalid index, such as Item(0) on an empty collection, gives a 1-byte
                    // array rather than null or an exception.
                    return new byte[1];
                }
            }
        }

        /// <summary>
        /// Limpa a coleção de todos os seus pacotes
        /// </summary>
        public void Limpar()
        {
            lock (envelope)
            {
                envelope.Clear();
            }
        }
    }
}
