using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Brimeno.Inner.Comunicacao;

namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Entidade que escuta a porta dos INNERs, repassa os comandos ao cliente de cada INNER
    /// e dispara os eventos das suas respostas.
    /// </summary>
    public class InnerInterface
    {
        private Servidor servidor;
        private int timeoutDelay = 3;

        public event EventHandler<Connected> OnConnected;
        public event EventHandler<Disconnected> OnDisconnected;
        public event EventHandler<Ack> OnAck;
        public event EventHandler<Nack> OnNack;
        public event EventHandler<Data> OnData;
        public event EventHandler<TimeoutInner> OnTimeout;
        public event EventHandler<Ticket> OnTicket;

        /// <summary>
        /// Segundos que o cliente do INNER aguarda a resposta antes de disparar o Timeout.
        /// </summary>
        public int TimeoutDelay
        {
            get { return timeoutDelay; }
            set { timeoutDelay = value; }
        }

        /// <summary>
        /// Inicia a escuta da porta, tornando esta a interface que recebe os eventos dos INNERs.
        /// </summary>
        /// <param name="porta">Porta TCP em que os INNERs se conectam.</param>
        /// <returns>True se a escuta foi iniciada, false se a porta estiver em uso.</returns>
        public bool InitComm(int porta)
        {
            try
            {
                servidor = new Servidor(porta);
            }
            catch (SocketException)
            {
                return false;
            }
            // This is registered only after the port opens, so a failed InitComm (port in use)
            // leaves the interface already running as the one that gets events.
            Equipamento.setInstanceInnerInterface(this);
            // The accept loop starts after registration so that the events of the first connection
            // reach this interface.
            servidor.AceitarConexoes();
            return true;
        }

        /// <summary>
        /// Finaliza a escuta e fecha a conexão de todos os INNERs.
        /// </summary>
        /// <returns>True se a comunicação foi finalizada.</returns>
        public bool FinishComm()
        {
            if (servidor != null)
            {
                servidor.Parar();
                servidor = null;
            }
            // This is the same lock AguardandoDefinicao holds while it registers an Inner.
            lock (Equipamento.getInstanceInners())
            {
                // The connections are copied before Clear so the loops below work on a snapshot
                // while the shared dictionary is already empty.
                var conexoes = new List<InnerClientConexao>(Equipamento.getInstanceInners().Values);
                Equipamento.getInstanceInners().Clear();
                // Primeiro para a recepção de todos, para que o fechamento não dispare eventos
                foreach (InnerClientConexao conexao in conexoes)
                {
                    if (conexao.InnerAtual != null)
                        conexao.InnerAtual.Desconectar();
                }
                foreach (InnerClientConexao conexao in conexoes)
                {
                    if (conexao.Cliente != null)
                        conexao.Cliente.Close();
                }
            }
            // Socket errors are shared state too. Without this they would carry over to the next
            // InitComm.
            Equipamento.getInstanceErrosSocket().Clear();
            return true;
        }

        /// <summary>
        /// Envia um comando com dados para o INNER.
        /// </summary>
        /// <returns>True se o pacote foi enviado, false se o INNER não existir ou não puder receber.</returns>
        public bool SendData(int numeroInner, byte comando, ref byte[] pacote)
        {
            InnerClient innerCliente = ObterInner(numeroInner);
            // An unknown Inner number returns false without sending anything.
            return innerCliente != null && innerCliente.SendData(numeroInner, comando, pacote);
        }

        /// <summary>
        /// Solicita dados ao INNER; a resposta chega pelo evento OnData.
        /// </summary>
        /// <returns>True se a solicitação foi enviada, false se o INNER não existir ou não puder receber.</returns>
        public bool ReceiveData(int numeroInner, byte comando, int tamanhoResposta)
        {
            InnerClient innerCliente = ObterInner(numeroInner);
            return innerCliente != null && innerCliente.ReceiveData(numeroInner, comando, tamanhoResposta);
        }

        /// <summary>
        /// Responde ao bilhete offline pendente do INNER (resposta 6 confirma o bilhete).
        /// </summary>
        /// <returns>True se a resposta foi enviada.</returns>
        public bool SendResponse(int numeroInner, byte resposta)
        {
            InnerClient innerCliente = ObterInner(numeroInner);
            // The response goes out as command 204, the offline ticket. In the tests, 6 confirms
            // the ticket and lets the Inner send its next one.
            return innerCliente != null && innerCliente.SendResponse(numeroInner, 204, resposta);
        }

        private static InnerClient ObterInner(int numeroInner)
        {
            InnerClientConexao conexao;
            // A connection without InnerAtual gives null and is treated as an unknown Inner.
            return Equipamento.getInstanceInners().TryGetValue(numeroInner, out conexao) ? conexao.InnerAtual : null;
        }

        public void RaiseConnected(int numeroInner)
        {
            // Events are invoked on the thread that calls Raise. Having no subscribers is allowed.
            OnConnected?.Invoke(this, new Connected(numeroInner));
        }

        public void RaiseDisconnected(int numeroInner)
        {
            OnDisconnected?.Invoke(this, new Disconnected(numeroInner));
        }

        public void RaiseAck(int numeroInner, byte comando)
        {
            OnAck?.Invoke(this, new Ack(numeroInner, comando));
        }

        public void RaiseNack(int numeroInner, byte comando)
        {
            OnNack?.Invoke(this, new Nack(numeroInner, comando));
        }

        public void RaiseData(int numeroInner, byte comando, byte[] pacote)
        {
            OnData?.Invoke(this, new Data(numeroInner, comando, pacote));
        }

        public void RaiseTimeout(int numeroInner, byte comando)
        {
            OnTimeout?.Invoke(this, new TimeoutInner(numeroInner, comando));
        }

        /// <summary>
        /// Dispara o evento de bilhete.
        /// </summary>
        /// <param name="liberado">Retorna se algum tratador liberou o bilhete.</param>
        public void RaiseTicket(int numeroInner, byte[] pacote, ref bool liberado)
        {
            var ticket = new Ticket(numeroInner, pacote);
            OnTicket?.Invoke(this, ticket);
            // This is read after all handlers have run, so it holds the last value any handler
            // set.
            liberado = ticket.Liberado;
        }
    }
}
