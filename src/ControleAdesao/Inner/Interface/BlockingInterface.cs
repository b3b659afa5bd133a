/**
 * @file  BlockingInterface.cs
 * @brief Entidade responsável por ficar configurando como ocorrerá a 
 *        conexão bloqueada pelo usuário.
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
    /// Entidade responsável por realizar chamadas bloqueadas para envio e
    /// recebimento de dados com os INNERs.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class BlockingInterface : IBlockingInterface
    {
        /// <summary>
        /// Only one request per instance can be waited on at a time: comandoEsperado,
        /// numeroInnerAguardando and the two flags are shared by every call and set by the event
        /// handlers.
        /// </summary>
        private InnerInterface innerInterface;
        private EstadoClienteAbstract estadoAtual = Criado.getInstance();
        /// <summary>
        /// Static and created only once, so all instances share the per-inner queues.
        /// </summary>
        private static CollectionClients colecaoDePacotes;
        private byte comandoEsperado;
        private byte[] comandoDados;
        private bool processoFinalizado;
        private bool resultadoProcessoFinalizado;
        private int numeroInnerAguardando;

        /// <summary>
        /// Guards the ticket queues between the ticket handler and ReceiveDataNoResponse.
        /// </summary>
        private Mutex mutex = new Mutex(false);

        /// <summary>
        /// Metodo construtor iniciando o evento.
        /// </summary>
        public BlockingInterface()
        {
            innerInterface = new InnerInterface();
            InicializarEventos();
        }

        /// <summary>
        /// Metodo destrutor finalizando o evento.
        /// </summary>
        ~BlockingInterface()
        {
            FinalizarEventos();
        }

        /// <summary>
        /// Metodo private que inicia a comunicação com INNER.
        /// </summary>
        /// <returns>True se a comunicação foi iniciada com sucesso, false caso contrario.</returns>
        public bool InitComm(int porta)
        {
            // The queue set must exist before connecting, because the Connected handler adds to
            // it.
            InicializarColecao();
            return innerInterface.InitComm(porta);
        }


        /// <summary>
        /// Metodo private que inicia a comunicação com INNER.
        /// </summary>
        /// <returns>True se a comunicação foi iniciada com sucesso, false caso contrario.</returns>
        public bool InitComm()
        {
            InicializarColecao();
            // Uses the default port 3570.
            return innerInterface.InitComm(3570);
        }

        /// <summary>
        /// Metodo private que inicia a coleção, caso ela esteje nula.
        /// </summary>
        private static void InicializarColecao()
        {
            if (colecaoDePacotes == null)
            {
                colecaoDePacotes = new CollectionClients();
            }
        }

        /// <summary>
        /// Metodo private que parar a comunicação com INNER.
        /// </summary>
        /// <returns>True se a comunicação foi parada com sucesso, false caso contrario.</returns>
        public bool FinishComm()
        {
            try
            {
                return innerInterface.FinishComm();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Método que envia as informações para o INNER e realizar o envio dos pacotes, além
        /// de registrar o comando esperado para que seja possível identificar qual informação foi
        /// recebida de qual comando.
        /// </summary>
        public bool SendData(int numeroInner, byte comando, ref byte[] pacote, byte numeroPacote)
        {
            bool retorno = true;
            try
            {
                processoFinalizado = false;
                retorno = InnerExiste(numeroInner);

                if (retorno)
                {
                    // A stale socket error for this inner is cleared first; otherwise
                    // AguardandoResposta would end the wait on its first pass with a false result.
                    if (Equipamento.getInstanceErrosSocket().Contains(numeroInner))
                        Equipamento.getInstanceErrosSocket().Remove(numeroInner);
                    pacote = Utils.VerificaPacote(pacote);
                    // The expected command, inner and flags are set before sending, so an ACK
                    // arriving right after the send is matched.
                    comandoEsperado = comando;
                    resultadoProcessoFinalizado = false;
                    estadoAtual = Transmissao.getInstance();
                    processoFinalizado = false;
                    numeroInnerAguardando = numeroInner;
                    retorno = Equipamento.getInstanceInners()[numeroInner].InnerAtual.SendData(numeroInner, comando, pacote, numeroPacote);
                    if (retorno)
                    {
                        // A remaining count of 1 or less means the wait ran out with no matching
                        // event, so a timeout is raised for this command.
                        if (AguardandoResposta(numeroInner, comando, pacote.Length) <= 1)
                            Equipamento.getInstanceInnerInterface().RaiseTimeout(numeroInner, comando);
                        // Set by the event handlers: true only after a matching ACK.
                        return resultadoProcessoFinalizado;
                    }
                }
                return retorno;
            }
            catch (Exception ex)
            {
                Utils.GravarErros(ex);
                return false;
            }
        }

        /// <summary>
        /// Metodo que verifica se o inner existe na lista de conexões
        /// </summary>
        /// <param name="numeroInner">Número do INNER.</param>
        /// <returns>True se existir,false caso contrario.</returns>
        private bool InnerExiste(int numeroInner)
        {
            if (Equipamento.getInstanceInners().ContainsKey(numeroInner))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private int AguardandoResposta(int numeroInner, int comando, int tamanhoPacote)
        {
            // Counts down with a 2 ms sleep per pass; the loop exits early once a handler sets
            // processoFinalizado or a socket error for the inner appears.
            int timeout = CalculoTempoAguardaResposta(comando, tamanhoPacote);
            do
            {
                if (Equipamento.getInstanceErrosSocket().Contains(numeroInner))
                {
                    processoFinalizado = true;
                    resultadoProcessoFinalizado = false;
                }
                timeout--;
                Thread.Sleep(2);
            } while (processoFinalizado == false && timeout > 1);

            // The remaining count; 1 means the wait expired.
            return timeout;
        }

        private int CalculoTempoAguardaResposta(int comando, int tamanhoPacote)
        {
            if (comando == 115)
            {
                tamanhoPacote = 45000;
            }
            else
            {
                if (comando == 220)
                {
                    tamanhoPacote = 3000;
                }
            }

            // Number of 2 ms passes: e.g. TryCount 3 with a 100-byte package gives 103 passes,
            // about 206 ms. Command 115 ignores the size and uses 45000, command 220 uses 3000.
            return Equipamento.getInstanceConfiguracao().TryCount + tamanhoPacote;
        }

        /// <summary>
        /// Same wait without the socket-error check, used for receive requests.
        /// </summary>
        private void AguardandoRespostaDados(int numeroInner, int comando, int tamanhoPacote)
        {
            int timeout = CalculoTempoAguardaResposta(comando, tamanhoPacote);
            do
            {
                Thread.Sleep(2);
                timeout--;
            } while (processoFinalizado == false && timeout > 1);
        }

        /// <summary>
        /// Metodo que realiza o envio da informação para o inner
        /// e aguarda a resposta do INNER.
        /// </summary>
        /// <param name="numeroInner">Número do INNER.</param>
        /// <param name="comando">Comando que será enviado para o INNER.</param>
        /// <param name="pacote">Pacote que será enviado para o INNER.</param>
        /// <returns>True se o envio foi confirmado, false caso contrario.</returns>
        public bool SendData(int numeroInner, byte comando, ref byte[] pacote)
        {
            bool retorno;
            processoFinalizado = false;
            retorno = InnerExiste(numeroInner);
            if (retorno)
            {
                resultadoProcessoFinalizado = false;
                processoFinalizado = false;
                pacote = Utils.VerificaPacote(pacote);
                comandoEsperado = comando;
                estadoAtual = Transmissao.getInstance();
                numeroInnerAguardando = numeroInner;
                retorno = innerInterface.SendData(numeroInner, comando, ref pacote);
                if (retorno)
                {
                    // Unlike the four-argument overload, no timeout is raised when the wait
                    // expires.
                    AguardandoResposta(numeroInner, comando, pacote.Length);
                    return resultadoProcessoFinalizado;
                }
            }
            return retorno;
        }

        /// <summary>
        /// Metodo que envia uma resposta para o INNER.
        /// </summary>
        /// <param name="numeroInner">Número do INNER.</param>
        /// <param name="resposta">Resposta que será enviada para o INNER.</param>
        /// <returns>True se o envio foi confirmado, false caso contrario.</returns>
        public bool SendResponse(int numeroInner, byte resposta)
        {
            try
            {
                // colecaoDePacotes stays null until InitComm runs; the resulting exception is
                // caught and false is returned.
                CollectionClient innerPacote = colecaoDePacotes.Item(numeroInner);
                // Returns true whenever the answer was sent, even with no ticket pending.
                if (innerInterface.SendResponse(numeroInner, resposta))
                {
                    if (innerPacote != null && innerPacote.Bilhetes.Count() > 0)
                        innerPacote.Bilhetes.Remover(0);
                    innerPacote = null;
                    return true;
                }
                innerPacote = null;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Metodo responsável por receber os dados do Pacote enviado pelo inner.
        /// </summary>
        /// <param name="numeroInner">Número do INNER.</param>
        /// <param name="comando">Comando que foi enviado para o INNER.</param>
        /// <param name="pacote">Pacote que será recebido onde for passado como parametro de referencia.</param>
        /// <param name="tamanhoResposta">Tamanho da resposta esperada pelo INNER.</param>
        /// <returns>True se o envio foi confirmado, false caso contrario.</returns>
        public bool ReceiveData(int numeroInner, byte comando, ref byte[] pacote, int tamanhoResposta)
        {
            bool retorno = false;
            CollectionClient listaDePacotes;
            try
            {
                // Spare zeroed buffer that replaces comandoDados after the reply is handed out.
                byte[] pacoteResposta = new byte[tamanhoResposta];
                pacote = new byte[tamanhoResposta];
                listaDePacotes = colecaoDePacotes.Item(numeroInner);
                retorno = InnerExiste(numeroInner);

                if (retorno)
                {
                    switch (comando)
                    {
                        case 207:
                            retorno = VerificarBilheteOnline(ref pacote, listaDePacotes);
                            break;

                        case 204:
                            retorno = VerificarBilheteOffline(ref pacote, listaDePacotes, numeroInner);
                            break;

                        default:
                            // Request state is set before asking the inner, so the Data handler
                            // accepts only this command from this inner while in Recepcao.
                            comandoEsperado = comando;
                            resultadoProcessoFinalizado = false;
                            estadoAtual = Recepcao.getInstance();
                            processoFinalizado = false;
                            numeroInnerAguardando = numeroInner;
                            retorno = innerInterface.ReceiveData(numeroInner, comando, tamanhoResposta);
                            if (retorno)
                            {
                                // pacote.Length here is tamanhoResposta, from the buffer allocated
                                // above.
                                AguardandoRespostaDados(numeroInner, comando, pacote.Length);

                                retorno = resultadoProcessoFinalizado;

                                // The received array is handed out, then comandoDados is reset so
                                // a later call that times out gets a zeroed buffer instead of this
                                // reply.
                                pacote = comandoDados;

                                comandoDados = pacoteResposta;
                            }

                            break;
                    }
                }
                return retorno;
            }
            catch (Exception ex)
            {
                Utils.GravarErros(ex);
                return false;
            }
            finally
            {
                listaDePacotes = null;
                // Reset so late events no longer match this request.
                comandoEsperado = 0x00;
            }
        }

        /// <summary>
        /// Metodo que verifica se existe os dados disponiveis na coleção.
        /// </summary>
        /// <param name="numeroInner">Número do INNER.</param>
        /// <param name="comando">Comando que foi enviado para o INNER.</param>
        /// <param name="pacote">Pacote que será recebido onde for passado como parametro de referencia.</param>
        /// <param name="tamanhoResposta">Tamanho da resposta esperada pelo INNER.</param>
        /// <returns>True se recebeu os dados, false caso contrario.</returns>
        public bool ReceiveDataNoResponse(int numeroInner, byte comando, ref byte[] pacote, int tamanhoResposta)
        {
            try
            {
                // Same mutex as the ticket handler, so a queue is never read while a ticket is
                // being added.
                mutex.WaitOne();
                CollectionClient listaDePacotes = colecaoDePacotes.Item(numeroInner);

                if (listaDePacotes != null)
                {
                    switch (comando)
                    {
                        case 207:
                            return VerificarBilheteOnline(ref pacote, listaDePacotes);

                        case 204:
                            return VerificarBilheteOffline(ref pacote, listaDePacotes, numeroInner);

                        default:
                            // Nothing is requested from the inner here; other commands always
                            // return false.
                            return false;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Utils.GravarErros(ex);
                return false;
            }
            finally
            { 
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Metodo que verifica se existe os dados de um bilhete Offline.
        /// </summary>
        /// <param name="pacote">Pacote que será recebido onde for passado como parametro de referencia.</param>
        /// <param name="listaDePacotes">Lista de pacotes.</param>
        /// <param name="numeroInner">Número do INNER.</param>
        /// <returns>True se existir o bilhete Offline, false caso contrario.</returns>
        private bool VerificarBilheteOffline(ref byte[] pacote, CollectionClient listaDePacotes, int numeroInner)
        {
            // Tickets are copied into a 16-byte buffer; a shorter ticket leaves trailing zeros.
            pacote = new byte[16];
            if (listaDePacotes.Bilhetes.Count() > 0)
            {
                Array.Copy(listaDePacotes.Bilhetes.Item(0), pacote, listaDePacotes.Bilhetes.Item(0).Length);
                // Removed without sending an answer to the inner.
                listaDePacotes.Bilhetes.Remover(0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Metodo que verifica se existe os dados de um bilhete online.
        /// </summary>
        /// <param name="pacote">Pacote que será recebido onde for passado como parametro de referencia.</param>
        /// <param name="listaDePacotes">Lista de pacotes.</param>
        /// <returns>True se existir o bilhete online, false caso contrario.</returns>
        private bool VerificarBilheteOnline(ref byte[] pacote, CollectionClient listaDePacotes)
        {
            if (listaDePacotes != null && listaDePacotes.Dados.Count() > 0)
            {
                pacote = listaDePacotes.Dados.Item(0);
                listaDePacotes.Dados.Remover(0);
                return true;
            }
            return false;
        }

        #region EVENTOS

        /// <summary>
        /// Metodo referente ao evento que é chamado quando conecta o INNER.
        /// </summary>
        private void innerInterface_Connected(object sender, Connected e)
        {
            colecaoDePacotes.Adicionar(new CollectionClient(), e.NumeroInner);
        }

        /// <summary>
        /// Metodo referente ao evento que é chamado quando desconecta o INNER.
        /// </summary>
        private void innerInterface_Disconnected(object sender, Disconnected e)
        {
            lock (Equipamento.getInstanceInners())
            {
                Equipamento.getInstanceInners().Remove(e.NumeroInner);
            }

            // Ends a pending wait only after a send or receive has started; in the Criado state
            // nothing is waiting.
            if (numeroInnerAguardando == e.NumeroInner && estadoAtual.GetType() != typeof(Criado))
            {
                processoFinalizado = true;
                resultadoProcessoFinalizado = false;
            }
        }

        /// <summary>
        /// Metodo referente ao evento que é chamado quando o INNER confirma o pacote de comando enviado.
        /// </summary>
        private void innerInterface_Ack(object sender, Ack e)
        {
            if (numeroInnerAguardando == e.NumeroInner && e.Comando == comandoEsperado)
            {
                processoFinalizado = true;
                resultadoProcessoFinalizado = true;
            }
        }

        /// <summary>
        /// Metodo referente ao evento que é chamado quando o INNER não confirma o pacote de comando enviado.
        /// </summary>
        private void innerInterface_Nack(object sender, Nack e)
        {
            if (numeroInnerAguardando == e.NumeroInner && e.Comando == comandoEsperado)
            {
                resultadoProcessoFinalizado = false;
                processoFinalizado = true;
            }
        }

        /// <summary>
        /// Metodo referente ao evento que é chamado quando acontece alguma operação de dados.
        /// </summary>
        private void innerInterface_Data(object sender, Data e)
        {
            // Data is taken only while receiving, so a Data event during a send wait does not end
            // it.
            if (estadoAtual.GetType() == typeof(Recepcao))
            {
                if (numeroInnerAguardando == e.NumeroInner && e.Comando == comandoEsperado)
                {
                    resultadoProcessoFinalizado = true;
                    processoFinalizado = true;
                    comandoDados = e.Pacote;
                }
            }
        }

        /// <summary>
        /// Metodo referente ao evento que é chamado quando o INNER não responde mais.
        /// </summary>
        private void innerInterface_Timeout(object sender, TimeoutInner e)
        {
            if (numeroInnerAguardando == e.NumeroInner && e.Comando == comandoEsperado)
            {
                resultadoProcessoFinalizado = false;
                processoFinalizado = true;
            }
        }

        /// <summary>
        /// Metodo referente ao evento que é chamado quando o INNER envia um bilhete não solicitado.
        /// </summary>
        private void innerInterface_Ticket(object sender, Ticket e)
        {
            mutex.WaitOne();
            try
            {
                byte[] pacote = new byte[e.Pacote.Length];
                Array.Copy(e.Pacote, 0, pacote, 0, pacote.Length);
                CollectionClient listaDePacotes;
                // 22-byte packets queue as data; other lengths are tickets, held one at a time and
                // dropped while one is pending.
                if (e.Pacote.Length == 22)
                {
                    listaDePacotes = colecaoDePacotes.Item(e.NumeroInner);
                    listaDePacotes.Dados.Adicionar(pacote);
                }
                else
                {
                    listaDePacotes = colecaoDePacotes.Item(e.NumeroInner);
                    if (listaDePacotes.Bilhetes.Count() == 0)
                    {
                        listaDePacotes.Bilhetes.Adicionar(pacote);
                    }
                }
            }
            catch(Exception ex)
            {
                // A ticket for an inner with no queue also ends here and is logged and dropped.
                Utils.GravarErros(ex);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Metodo que iniciliaza os eventos.
        /// </summary>
        public void InicializarEventos()
        {
            innerInterface.OnConnected += new EventHandler<Connected>(innerInterface_Connected);
            innerInterface.OnDisconnected += new EventHandler<Disconnected>(innerInterface_Disconnected);
            innerInterface.OnAck += new EventHandler<Ack>(innerInterface_Ack);
            innerInterface.OnNack += new EventHandler<Nack>(innerInterface_Nack);
            innerInterface.OnData += new EventHandler<Data>(innerInterface_Data);
            innerInterface.OnTimeout += new EventHandler<TimeoutInner>(innerInterface_Timeout);
            innerInterface.OnTicket += new EventHandler<Ticket>(innerInterface_Ticket);
        }

        /// <summary>
        /// Metodo que "deligam" os eventos.
        /// </summary>
        private void FinalizarEventos()
        {
            try
            {
                innerInterface.OnConnected -= new EventHandler<Connected>(innerInterface_Connected);
                innerInterface.OnDisconnected -= new EventHandler<Disconnected>(innerInterface_Disconnected);
                innerInterface.OnAck -= new EventHandler<Ack>(innerInterface_Ack);
                innerInterface.OnNack -= new EventHandler<Nack>(innerInterface_Nack);
                innerInterface.OnData -= new EventHandler<Data>(innerInterface_Data);
                innerInterface.OnTimeout -= new EventHandler<TimeoutInner>(innerInterface_Timeout);
                innerInterface.OnTicket -= new EventHandler<Ticket>(innerInterface_Ticket);
            }
            catch(Exception ex)
            {
                Utils.GravarErros(ex);
            }
        }

        #endregion
    }
}
