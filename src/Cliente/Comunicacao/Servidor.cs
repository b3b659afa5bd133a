using System;
using System.Net;
using System.Net.Sockets;
using Brimeno.Inner.Interface;

namespace Brimeno.Inner.Comunicacao
{
    /// <summary>
    /// Escuta a porta TCP em que os Inners se conectam: cada Inner conectado ganha um InnerClient,
    /// com o log anexado, que pede a sua identificação.
    /// </summary>
    public class Servidor
    {
        private TcpListener listener;

        /// <summary>
        /// Inicia a escuta da porta
        /// </summary>
        /// <param name="porta">Porta TCP</param>
        /// <exception cref="SocketException">Porta em uso</exception>
        public Servidor(int porta)
        {
            // IPAddress.Any listens on all interfaces. Start throws SocketException when the port
            // is in use, and InitComm turns that into false.
            listener = new TcpListener(IPAddress.Any, porta);
            listener.Start();
        }

        /// <summary>
        /// Aguarda a próxima conexão de um Inner
        /// </summary>
        public void AceitarConexoes()
        {
            listener.BeginAcceptTcpClient(ConexaoAceita, null);
        }

        private void ConexaoAceita(IAsyncResult resultado)
        {
            TcpClient cliente;
            try
            {
                // The next accept is queued before this one ends, so a failed connection does not
                // stop the server listening. After Stop, both calls throw and the chain of
                // callbacks ends.
                AceitarConexoes();
                cliente = listener.EndAcceptTcpClient(resultado);
            }
            catch (Exception)
            {
                // A escuta foi finalizada, ou só esta conexão falhou (a próxima já é aguardada)
                return;
            }

            var innerCliente = new InnerClient(cliente);
            // The log is attached before the first send so that the identification request is also
            // written.
            innerCliente.AnexarObserver(new LogArquivo());
            innerCliente.EnviaRequisicaoIdentificacao();
        }

        /// <summary>
        /// Finaliza a escuta
        /// </summary>
        public void Parar()
        {
            listener.Stop();
        }
    }
}
