using System.Net.Sockets;
using Brimeno.Inner.Estados;

namespace Brimeno.Inner.Comunicacao
{
    /// <summary>
    /// Classe auxiliar gerada para facilitar a troca do estado de cada Inner cliente durante o processamento.
    /// </summary>
    public class InnerClientConexao
    {
        private TcpClient cliente;
        private EstadoClienteAbstract estado;
        private InnerClient innerAtual;

        public TcpClient Cliente
        {
            get { return cliente; }
            set { cliente = value; }
        }

        public EstadoClienteAbstract Estado
        {
            get { return estado; }
            set { estado = value; }
        }

        public InnerClient InnerAtual
        {
            get { return innerAtual; }
            set { innerAtual = value; }
        }
    }
}
