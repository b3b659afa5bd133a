/**
 * @file  AssincronaInterface.cs
 * @brief Responsável pela chamada de todos os comandos 
 *		  que façam com que o Delphi permaneça assincrono, aguardando as respostas.
 */
 
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeno.Inner.Estados;
using System.Runtime.InteropServices;
using System.Threading;
using Brimeno.Inner.Comunicacao;

namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Entidade responsável pelos que contém todos os tipos 
    /// de respostas de acordo com a solicitaçõa anterior e seu número de INNER.
    /// </summary>
    public class CollectionClient : Collection
    {
        /// <summary>
        /// Bilhetes holds pending tickets; the ticket handler keeps at most one, and SendResponse
        /// removes it once the answer is sent.
        /// </summary>
        private Collection bilhetes;

        public Collection Bilhetes
        {
            get { return bilhetes; }
            set { bilhetes = value; }
        }

        /// <summary>
        /// Dados queues 22-byte packets in arrival order; ReceiveData with command 207 takes them
        /// from the front.
        /// </summary>
        private Collection dados;

        public Collection Dados
        {
            get { return dados; }
            set { dados = value; }
        }

        public CollectionClient()
        {
            bilhetes = new Collection();
            dados = new Collection();
        }

        ~CollectionClient()
        {
            bilhetes = null;
            dados = null;
        }

    }

    /// <summary>
    /// Entidade responsável pela execução que será
    /// aguardada pela aplicação Delphi.
    /// </summary>
    public class AssincronaInterface
    {
        private InnerInterface innerInterface;
        /// <summary>
        /// Static, so every instance shares one per-inner queue set and one response list; each
        /// constructor replaces envelope, discarding queues filled through an earlier instance.
        /// </summary>
        private static CollectionClients envelope;
        /// <summary>
        /// Filled by the ACK, NACK, Data and Timeout handlers and drained by VerificaRetorno; every
        /// access locks this list so the handlers and VerificaRetorno never change it at the same
        /// time.
        /// </summary>
        private static List<RespostaInner> listaResposta = new List<RespostaInner>();
        private bool conectado;

        public bool Conectado
        {
            get
            {
                return conectado;
            }
        }
        private EstadoClienteAbstract estadoAtual = Criado.getInstance();

        /// <summary>
        /// Construtor da Entidade AssincronaInterface.
        /// Responsável por iniciar as listas de respostas e os eventos. 
        /// </summary>
        public AssincronaInterface()
        {
            envelope = new CollectionClients();
            innerInterface = new InnerInterface();
            // Events are attached here, so the per-inner queues exist for any inner that connects
            // after construction.
            InicializarEventos();
        }
        /// <summary>
        /// Destrutor da entidade AssincronaInterface.
        /// Responsável por finalizar os eventos. 
        /// </summary>
        ~AssincronaInterface()
        {
            // Runs on the finalizer thread; exceptions from unsubscribing are swallowed in
            // FinalizarEventos.
            FinalizarEventos();
        }

        /// <summary>
        /// Metodo responsável por iniciar a comunicação com o INNER.
        /// </summary>
        /// <returns>True se a comunicação foi iniciada, e false caso contrario.</returns>
        public bool InitComm(int porta)
        {
            return innerInterface.InitComm(porta);
        }

        public bool InitComm()
        {
            // The parameterless overload uses the default port 3570.
            return innerInterface.InitComm(3570);
        }

        /// <summary>
        /// Metodo responsável por finalizar a comunicação com o INNER.
        /// </summary>
        /// <returns>True se a comunicação foi Finalizada, e false caso contrario.</returns>
        public bool FinishComm()
        {
            try
            {
                return innerInterface.FinishComm();
            }
            catch (Exception ex)
            {
                Utils.GravarErros(ex);
                return false;
            }
        }

        /// <summary>
        /// Metodo que envia os dados para o INNER.
        /// </summary>
        /// <param name="numeroInner">Número do INNER que recebera a informação.</param>
        /// <param name="comando">Comando que será enviado para o INNER.</param>
        /// <param name="pacote">Pacote que será enviado para o INNER.</param>
        /// <param name="numeroPacote">Número do pacote a ser transmitido.</param>
        /// <returns>True se o comando foi enviado, e false caso contrario.</returns>
        public bool SendData(int numeroInner, byte comando, ref byte[] pacote, byte numeroPacote)
        {
            // The package is normalised before the inner is looked up, so the caller's reference
            // is replaced even when false is returned.
            pacote = Utils.VerificaPacote(pacote);
            if (Equipamento.getInstanceInners().ContainsKey(numeroInner))
            {
                // A socket error recorded for this inner is cleared before the new send.
                if (Equipamento.getInstanceErrosSocket().Contains(numeroInner))
                    Equipamento.getInstanceErrosSocket().Remove(numeroInner);
                // Unlike the three-argument overload, this goes straight to the inner's own client
                // instead of through innerInterface.
                return Equipamento.getInstanceInners()[numeroInner].InnerAtual.SendData(numeroInner, comando, pacote, numeroPacote);
            }
            else
            {
                return false;
            }
        }

        public bool SendData(int numeroInner, byte comando, ref byte[] pacote)
        {
            if (Equipamento.getInstanceInners().ContainsKey(numeroInner))
            {
                // This overload does not normalise the package here.
                return innerInterface.SendData(numeroInner, comando, ref pacote);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Metodo que envia a resposta do Pacote para o INNER.
        /// </summary>
        /// <param name="numeroInner">Número do INNER que recebera a informação.</param>
        /// <param name="resposta">Resposta a ser enviada para o INNER.</param>
        /// <returns>True se a resposta foi enviada, e false caso contrario.</returns>
        public bool SendResponse(int numeroInner, byte resposta)
        {
            try
            {
                // Fetched before the connection check; it is null for an inner with no queue.
                CollectionClient innerPacotes = envelope.Item(numeroInner);
                if (Equipamento.getInstanceInners().ContainsKey(numeroInner) &&
                    innerInterface.SendResponse(numeroInner, resposta))
                {
                    // True only when the answer was sent and a pending ticket was removed; a
                    // successful send with no ticket waiting still returns false.
                    if (innerPacotes != null && innerPacotes.Bilhetes.Count() > 0)
                    {
                        innerPacotes.Bilhetes.Remover(0);
                        innerPacotes = null;
                        return true;
                    }
                    innerPacotes = null;
                    return false;
                }
                innerPacotes = null;
                return false;
            }
            catch (Exception ex)
            {
                Utils.GravarErros(ex);
                return false;
            }
        }

        /// <summary>
        /// Verifica se há pacotes na lista do INNER ou solicita os dados ao INNER.
        /// </summary>
        /// <param name="numeroInner">numeroInner</param>
        /// <param name="comando">comando</param>
        /// <param name="tamanhoResposta">tamanhoResposta</param>
        public bool ReceiveData(int numeroInner, byte comando, int tamanhoResposta)
        {
            // Null when the inner never connected through this instance; the dereference below
            // then throws and the catch logs it and returns false.
            CollectionClient innerPacotes = envelope.Item(numeroInner);
            try
            {
                switch (comando)
                {
                    case 207:
                        // Command 207 re-posts the oldest queued packet as a Data response, so the
                        // caller collects it with VerificaRetorno, then drops it from the queue.
                        if (innerPacotes.Dados.Count() > 0)
                        {
                            // O bilhete fica na lista de respostas, para o VerificaRetorno
                            innerInterface_Data(this, new Data(numeroInner, comando, innerPacotes.Dados.Item(0)));
                            innerPacotes.Dados.Remover(0);
                            return true;
                        }
                        return false;

                    case 204:
                        // Command 204 posts the pending ticket and answers 6 to the inner; sending
                        // that answer is what removes the ticket from Bilhetes.
                        if (innerPacotes.Bilhetes.Count() > 0)
                        {
                            innerInterface_Data(this, new Data(numeroInner, comando, innerPacotes.Bilhetes.Item(0)));
                            SendResponse(numeroInner, 6);
                            return true;
                        }
                        return false;

                    default:
                        // Any other command is requested from the inner; its answer arrives later
                        // through the event handlers.
                        return innerInterface.ReceiveData(numeroInner, comando, tamanhoResposta);
                }
            }
            catch (Exception ex)
            {
                Utils.GravarErros(ex);
                return false;
            }
            finally
            {
                innerPacotes = null;
            }
        }

        /// <summary>
        /// Retorna o primeiro pacote de dados ou de bilhete da lista do INNER,
        /// ou solicita os dados ao INNER pelo metodo innerInterface.ReceiveData.
        /// </summary>
        /// <param name="numeroInner">Número do INNER que recebera a informação.</param>
        /// <param name="comando">Comando que será enviado para o INNER.</param>
        /// <param name="pacote">Retorno do pacote pela referencia passado.</param>
        /// <param name="tamanhoResposta">Tamanho da resposta esperada.</param>
        /// <returns>True se recebeu a resposta, e false caso contrario.</returns>
        public bool ReceiveData(int numeroInner, byte comando, [In] ref byte[] pacote, int tamanhoResposta)
        {
            CollectionClient innerClient;
            try
            {
                // pacote is replaced with a zeroed buffer of tamanhoResposta bytes, which is what
                // the caller gets when nothing is queued.
                pacote = new byte[tamanhoResposta];
                innerClient = envelope.Item(numeroInner);
                if(innerClient != null)
                {
                    switch (comando)
                    {
                        case 207:
                            if (innerClient.Dados.Count() > 0)
                            {
                                pacote = innerClient.Dados.Item(0);
                                innerClient.Dados.Remover(0);
                                return true;
                            }
                            return false;

                        case 204:
                            if (innerClient.Bilhetes.Count() > 0)
                            {
                                // The ticket is read before the answer 6 is sent; SendResponse
                                // removes it only if the send succeeds, so a failed send leaves it
                                // for the next call.
                                pacote = innerClient.Bilhetes.Item(0);
                                SendResponse(numeroInner, 6);
                                return true;
                            }
                            return false;

                        default:
                            // This branch leaves pacote as the zeroed buffer; the reply is
                            // delivered through the events.
                            return innerInterface.ReceiveData(numeroInner, comando, tamanhoResposta);
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                innerClient = null;
            }
        }

        /// <summary>
        /// A partir das respostas registradas nestaclasse através dos eventos OnAck, OnNack,
        /// OnData, OnTimeout e OnTicket relacionados aos métodos SendData e ReceiveData, é possível verificar se um determinado INNER teve a respectiva resposta a cada
        /// comando realizado pois verifica o numero do INNER e o numero do Comando.
        /// 
        /// OnAck- Sem erros, pode seguir em frente
        /// OnNack - O pacote original esta corrompido e precisa ser reenviado.
        /// OnData - Evento realizado após um ReceiveData, recebeu os dados.
        /// OnTimeout - Evento realizado depois de tentar ao máximo enviar e o inner continuar sem retorno.
        /// OnTicket - Evento que recebe um ticket não solicitado.
        /// </summary>
        /// <param name="numeroInner">Índice que indica o número do inner que esta na lista de respostas.</param>
        /// <param name="comando">Comando que indica qual informação que esta no inner.</param>
        /// <param name="pacote">Pacote passado por referencia que terá as informações retornadas pelos eventos.</param>
        /// <param name="valido">Parâmetro passado por referencia que indica se foi possível realizar a função ou seja não recebeu nenhuma das respostas relacionadas ao inner e comando. (Ack, Nack, Timeout). </param>
        /// <returns>Retorna se a função foi realizada com sucesso.</returns>
        public bool VerificaRetorno(int numeroInner, byte comando, ref byte[] pacote, ref bool valido)
        {
            try
            {
                if (Equipamento.getInstanceInners().ContainsKey(numeroInner))
                {
                    lock (listaResposta)
                    {
                        // Where is lazy; the loop below returns on its first element, so removing
                        // that element never resumes the enumeration.
                        var result = listaResposta.Where(a => a.Comando == comando && a.NumeroInner == numeroInner);
                        // valido true means a response was found; false means none has arrived
                        // yet, or an exception occurred.
                        if (result.Count() > 0)
                        {
                            valido = true;
                            foreach (RespostaInner item in result)
                            {
                                pacote = item.Pacote;
                                // Only ACK and Data count as success; a NACK or Timeout is
                                // consumed too and reported as false together with its package.
                                if (item.Resposta == RespostaInner.Respostas.ACK || item.Resposta == RespostaInner.Respostas.Data)
                                {
                                    listaResposta.Remove(item);
                                    return true;
                                }
                                listaResposta.Remove(item);
                                return false;
                            }
                        }
                        else
                        {
                            valido = false;
                            return false;
                        }
                    }
                }
                // An inner that is not connected reports valido true with a false result, the same
                // as a failed response.
                valido = true;
                return false;
            }
            catch
            {
                valido = false;
                return false;
            }
        }

        /// <summary>
        /// Metodo que em utilizado para gerenciar o evento de conexão,
        /// adicionando um novo índice de inner na lista.
        /// </summary>
        private void innerInterface_Connected(object sender, Connected e)
        {
            // A fresh queue pair is registered for the inner on every connection. Nothing in this
            // class sets conectado back to false.
            envelope.Adicionar(new CollectionClient(), e.NumeroInner);
            conectado = true;
        }

        /// <summary>
        /// Metodo que em utilizado para gerenciar o evento de desconexão,
        /// removendo um índice de inner da lista.
        /// </summary>
        private void innerInterface_Disconnected(object sender, Disconnected e)
        {
            // The inner's queues in envelope are kept; only its registration and its unread
            // responses are dropped.
            lock (Equipamento.getInstanceInners())
            {
                Equipamento.getInstanceInners().Remove(e.NumeroInner);
            }
            lock (listaResposta)
            {
                listaResposta.RemoveAll(a => a.NumeroInner == e.NumeroInner);
            }
        }

        /// <summary>
        /// Metodo que em utilizado para gerenciar o evento de ACK,
        /// adicionando um novo indice de inner na lista.
        /// </summary>
        private void innerInterface_Ack(object sender, Ack e)
        {
            lock (listaResposta)
            {
                listaResposta.Add(new RespostaInner
                {
                    Comando = e.Comando,
                    Pacote = e.Pacote,
                    NumeroInner = e.NumeroInner,
                    Resposta = RespostaInner.Respostas.ACK
                });
            }
        }

        /// <summary>
        /// Metodo que em utilizado para gerenciar o evento de NACK,
        /// adicionando um novo indice de inner na lista.
        /// </summary>
        private void innerInterface_Nack(object sender, Nack e)
        {
            lock (listaResposta)
            {
                listaResposta.Add(new RespostaInner
                {
                    Comando = e.Comando,
                    Pacote = e.Pacote,
                    NumeroInner = e.NumeroInner,
                    Resposta = RespostaInner.Respostas.NACK
                });
            }
        }

        /// <summary>
        /// Metodo que em utilizado para gerenciar o evento de DATA,
        /// adicionando um novo indice de inner na lista.
        /// </summary>
        private void innerInterface_Data(object sender, Data e)
        {
            lock (listaResposta)
            {
                listaResposta.Add(new RespostaInner
                {
                    Comando = e.Comando,
                    Pacote = e.Pacote,
                    NumeroInner = e.NumeroInner,
                    Resposta = RespostaInner.Respostas.Data
                });
            }
        }

        /// <summary>
        /// Metodo que em utilizado para gerenciar o evento de Timeout,
        /// adicionando um novo indice de inner na lista.
        /// </summary>
        private void innerInterface_Timeout(object sender, TimeoutInner e)
        {
            lock (listaResposta)
            {
                listaResposta.Add(new RespostaInner
                {
                    Comando = e.Comando,
                    Pacote = e.Pacote,
                    NumeroInner = e.NumeroInner,
                    Resposta = RespostaInner.Respostas.Timeout
                });
            }
        }

        /// <summary>
        /// Metodo que em utilizado para gerenciar o evento de Ticket,
        /// adicionando um novo indice de inner na lista.
        /// </summary>
        private void innerInterface_Ticket(object sender, Ticket e)
        {
            // Ticket queuing uses a different lock from listaResposta.
            lock (this)
            {
                // Copied so the queued array does not share storage with the event's buffer.
                byte[] pacote = new byte[e.Pacote.Length];
                Array.Copy(e.Pacote, 0, pacote, 0, pacote.Length);
                
                CollectionClient innerPacotes;
                // 22-byte packets are data and queue without limit; any other length is treated as
                // a ticket.
                if (e.Pacote.Length == 22)
                {
                    innerPacotes = envelope.Item(e.NumeroInner);
                    innerPacotes.Dados.Adicionar(pacote);  // Adicionar as dados do inner na lista respectiva do numero do inner 
                }
                else
                {
                    innerPacotes = envelope.Item(e.NumeroInner);
                    // Only one ticket is held at a time; tickets arriving while one is pending are
                    // discarded until SendResponse removes it.
                    if (innerPacotes.Bilhetes.Count() == 0)
                    {
                        innerPacotes.Bilhetes.Adicionar(pacote);
                    }
                }
            }
        }

        #region EVENTOS

        /// <summary>
        /// Metodo que inicializa todos os eventos
        /// </summary>
        public void InicializarEventos()
        {
            // Calling this again attaches every handler a second time, so each event would be
            // recorded twice.
            innerInterface.OnConnected += new EventHandler<Connected>(innerInterface_Connected);
            innerInterface.OnDisconnected += new EventHandler<Disconnected>(innerInterface_Disconnected);
            innerInterface.OnAck += new EventHandler<Ack>(innerInterface_Ack);
            innerInterface.OnNack += new EventHandler<Nack>(innerInterface_Nack);
            innerInterface.OnData += new EventHandler<Data>(innerInterface_Data);
            innerInterface.OnTimeout += new EventHandler<TimeoutInner>(innerInterface_Timeout);
            innerInterface.OnTicket += new EventHandler<Ticket>(innerInterface_Ticket);
        }

        /// <summary>
        /// Metodo que finaliza todos os eventos
        /// </summary>
        private void FinalizarEventos()
        {
            try
            {
                // A new delegate for the same method and target equals the one added, so -=
                // removes the subscription.
                innerInterface.OnConnected -= new EventHandler<Connected>(innerInterface_Connected);
                innerInterface.OnDisconnected -= new EventHandler<Disconnected>(innerInterface_Disconnected);
                innerInterface.OnAck -= new EventHandler<Ack>(innerInterface_Ack);
                innerInterface.OnNack -= new EventHandler<Nack>(innerInterface_Nack);
                innerInterface.OnData -= new EventHandler<Data>(innerInterface_Data);
                innerInterface.OnTimeout -= new EventHandler<TimeoutInner>(innerInterface_Timeout);
                innerInterface.OnTicket -= new EventHandler<Ticket>(innerInterface_Ticket);
            }
            catch
            { 
                              
            }
        } 

        #endregion
    }
}
