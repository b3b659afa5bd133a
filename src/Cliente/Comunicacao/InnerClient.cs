/*
 * Runs the TCP conversation with one controller: it sends commands, receives and frames replies,
 * and tracks a timeout for each command. Connection state lives in the shared dictionary from
 * Equipamento.getInstanceInners, keyed by the inner number; each entry holds the socket and a
 * state object. Sends are accepted only in state Pronto and move the state to Transmissao or
 * Recepcao. Received bytes build up in pacotesJaLidos and are split into frames by the response
 * type that VerificarTipodeDados picks. Each frame goes first to the state's ticket check, then to
 * its ProcessarPacote. A one-second timer counts countTimeout down, and a mutex keeps sends apart
 * from the handling of received data.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Timers;
using Brimeno.Inner.Bilhetes;
using Brimeno.Inner.Constantes;
using Brimeno.Inner.Estados;
using Brimeno.Inner.Interface;
using Brimeno.Inner.TiposResposta;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace Brimeno.Inner.Comunicacao
{
    /// <summary>
    /// Cliente responsável pelo envio e recepção de informações da controladora
    /// </summary>
    public class InnerClient
    {
        #region Atributos privados

        /// <summary>
        /// Gates the receive loop: when false, EsperandoDados starts no read and
        /// RecebimentoCompleto ignores completions.
        /// </summary>
        private bool statusConexao;
        /// <summary>
        /// Ticks every second once a send or receive request enables it; each tick runs the timeout
        /// check and the disconnection check.
        /// </summary>
        private Timer timerConexao;
        /// <summary>
        /// Held by both SendData overloads, ReceiveData and RecebimentoCompleto, so a send never
        /// overlaps the parsing of received bytes.
        /// </summary>
        private Mutex mutex = new Mutex();
        private TratadorDeDados pacoteDados;
        private TcpClient cliente;
        private long tamanhoBytesEnviados;
        private long tamanhoBytesAReceber;
        private byte[] bytesResposta;
        /// <summary>
        /// Last command sent; it is reported with the timeout event.
        /// </summary>
        private byte comandoEsperado;
        /// <summary>
        /// Remaining timer ticks before the pending command times out; -1 means nothing is pending
        /// and stops the countdown.
        /// </summary>
        private long countTimeout;
        private int numeroInner;
        /// <summary>
        /// One state object reused by every asynchronous read.
        /// </summary>
        private PacoteTCPCliente pacoteCliente = new PacoteTCPCliente();
        private List<IObservarLog> geradorDeLogs = new List<IObservarLog>();
        /// <summary>
        /// Bytes received but not yet used as complete frames. Frames are cut from its head, and
        /// partial frames wait here for the next read.
        /// </summary>
        private byte[] pacotesJaLidos = new byte[0];

        #endregion

        #region Atributos públicos

        /// <summary>
        /// Status de conexão
        /// </summary>
        public bool StatusConexao
        {
            get { return statusConexao; }
            set { statusConexao = value; }
        }

        /// <summary>
        /// Timeout de comunicação
        /// </summary>
        public long CountTimeout
        {
            get { return countTimeout; }
            // Setting -1 from outside, as TipoAck does, stops the countdown.
            set { countTimeout = value; }
        }

        /// <summary>
        /// Número do inner em questão
        /// </summary>
        public int NumeroInner
        {
            get { return numeroInner; }
            set { numeroInner = value; }
        }

        /// <summary>
        /// Comando que foi enviado e a controladora tem que responder (ACK, LongACK ou Dados)
        /// </summary>
        public byte ComandoEsperado
        {
            get { return comandoEsperado; }
            set { comandoEsperado = value; }
        }

        /// <summary>
        /// Tamanho de bytes enviados
        /// </summary>
        public long TamanhoBytesEnviados
        {
            get { return tamanhoBytesEnviados; }
            set { tamanhoBytesEnviados = value; }
        }

        /// <summary>
        /// Tamanho de bytes a receber
        /// </summary>
        public long TamanhoBytesAReceber
        {
            get { return tamanhoBytesAReceber; }
            set { tamanhoBytesAReceber = value; }
        }

        /// <summary>
        /// Bytes de Resposta
        /// </summary>
        public byte[] BytesResposta
        {
            get { return bytesResposta; }
            set { bytesResposta = value; }
        }

        /// <summary>
        /// Pacote com os dados a serem trabalhados
        /// </summary>
        public TratadorDeDados PacoteDados
        {
            get { return pacoteDados; }
            set { pacoteDados = value; }
        }

        /// <summary>
        /// Cliente para acesso ao Inner
        /// </summary>
        public TcpClient Cliente
        {
            get { return cliente; }
            set { cliente = value; }
        }

        #endregion

        #region Construtores

        /// <summary>
        /// Construtor padrão que inicializarão os atributos básicos
        /// </summary>
        public InnerClient()
        {
            statusConexao = true;
            pacoteDados = new TratadorDeDados();
            numeroInner = Constante.INNER_INVALIDO;
            countTimeout = Constante.INNER_INVALIDO;

            // Registers a fresh entry in state Criado under the current number, which is still
            // INNER_INVALIDO here. The timer is prepared but is enabled only by SendData or
            // ReceiveData.
            var innerAtual = new InnerClientConexao();
            innerAtual.Estado = Criado.getInstance();
            AdicionarInnerConectado(innerAtual);

            timerConexao = new Timer(1000);
            timerConexao.AutoReset = true;
            timerConexao.Elapsed += timerConexao_Elapsed;
        }

        /// <summary>
        /// Inserts or replaces the dictionary entry for numeroInner while holding a lock on the
        /// shared dictionary, so a later registration under the same number overwrites the earlier
        /// one.
        /// </summary>
        private void AdicionarInnerConectado(InnerClientConexao innerAtual)
        {
            try
            {
                lock (Equipamento.getInstanceInners())
                {
                    if (Equipamento.getInstanceInners().ContainsKey(numeroInner))
                        Equipamento.getInstanceInners()[numeroInner] = innerAtual;
                    else
                        Equipamento.getInstanceInners().Add(numeroInner, innerAtual);
                }
            }
            catch (KeyNotFoundException) {
                // Por hora desconsiderar esta tratamento
            }
            catch (Exception error)
            {
                Utils.GravarErros(error);
            }
        }

        /// <summary>
        /// Construtor com informação do cliente do Inner
        /// </summary>
        /// <param name="pCliente">Cliente para acesso ao Inner</param>
        public InnerClient(TcpClient pCliente)
        {
            statusConexao = true;
            // Same setup as the default constructor, but keeps the given socket so reads and
            // replies can use it.
            cliente = pCliente;
            pacoteDados = new TratadorDeDados();
            numeroInner = Constante.INNER_INVALIDO;
            countTimeout = Constante.INNER_INVALIDO;

            var innerAtual = new InnerClientConexao();
            innerAtual.Estado = Criado.getInstance();
            AdicionarInnerConectado(innerAtual);

            timerConexao = new Timer(1000);
            timerConexao.AutoReset = true;
            timerConexao.Elapsed += timerConexao_Elapsed;
        }



        #endregion

        #region Eventos

        /// <summary>
        /// Runs on a timer thread every second; exceptions are logged so later ticks still run.
        /// </summary>
        private void timerConexao_Elapsed(object o, ElapsedEventArgs e)
        {          
            try
            {
                VerificarOcorrenciaTimeout();
                VerificarInnerOffLine();
                
            }
            catch (Exception exception)
            {
                Utils.GravarErros(exception);
            }
        }

        //Verifica o Estado do InnerAtual
        private void VerificarInnerOffLine()
        {
            // Raises Disconnected on every tick while the registered socket reports it is not
            // connected, so the event repeats each second while the timer runs.
            if (Equipamento.getInstanceInners().ContainsKey(numeroInner))
            {
                if (Equipamento.getInstanceInners()[numeroInner].Cliente != null &&
                    !Equipamento.getInstanceInners()[numeroInner].Cliente.Connected)
                {

                    Equipamento.getInstanceInnerInterface().RaiseDisconnected(numeroInner);

                }
            }
        }

        private void VerificarOcorrenciaTimeout()
        {
            // Counts down only while a command is pending (countTimeout above -1). Example:
            // TimeoutDelay 3 and a 500-byte send give 3 + 500 × 0.02 = 13, so the timeout fires on
            // the 13th tick. A state of Criado forces expiry on the next tick.
            if (countTimeout > -1
                && Equipamento.getInstanceInners().ContainsKey(numeroInner)
                )
            {
                countTimeout--;
                if (countTimeout <= 0 ||
                    Equipamento.getInstanceInners()[numeroInner].Estado.GetType() == typeof (Criado))
                {
                    // On expiry, queued output is discarded and the state returns to Pronto so new
                    // commands are accepted. The timeout event is raised, partial received bytes
                    // are dropped, and -1 stops the countdown.
                    Equipamento.getInstanceInners()[numeroInner].InnerAtual.pacoteDados.BufferSaida.Limpar();
                    Equipamento.getInstanceInners()[numeroInner].Estado = Pronto.getInstance();
                    Equipamento.getInstanceInnerInterface().RaiseTimeout(numeroInner,comandoEsperado);
                    pacotesJaLidos = new byte[0];
                    countTimeout = -1;
                }
            }
        }

        /// <summary>
        /// Trims the read buffer to the bytes actually read and appends them to pacotesJaLidos.
        /// Example: 12 bytes read into the 1024-byte buffer, with 3 bytes already pending, return a
        /// 12-byte array and leave a 15-byte pending buffer with the new bytes at 3 to 14.
        /// </summary>
        private byte[] AdicionarDadosRecebidos(byte[] pacotesRecebidos, int quantidadeBytesLidos)
        {
            Array.Resize(ref pacotesRecebidos, quantidadeBytesLidos);

            Array.Resize(ref pacotesJaLidos, pacotesJaLidos.Length + quantidadeBytesLidos);
            Array.Copy(pacotesRecebidos, 0, 
                       pacotesJaLidos, 
                       pacotesJaLidos.Length - quantidadeBytesLidos, 
                       quantidadeBytesLidos);

            return pacotesRecebidos;
        }

        private void ProcessarPacote(byte[] pacotesRecebidos, TipoRespostaAbstract tipoRecebido)
        {
            try
            {
                // The frame goes to the current state's ticket check first; only when that returns
                // false does the state's ProcessarPacote handle it. A missing dictionary entry
                // leads to FinalizarComunicacao.
                if (!Equipamento.getInstanceInners()[numeroInner].Estado.VerificaBilhete(pacotesRecebidos, this))
                {
                    var innerAtual = this;
                    Equipamento.getInstanceInners()[numeroInner]
                               .Estado.ProcessarPacote(pacotesRecebidos,
                                                       ref innerAtual,
                                                       tipoRecebido);
                }
            }
            catch (KeyNotFoundException)
            {
                // Por hora não tratar esta exceção... apagar a conexão corrente para ele buscar
                FinalizarComunicacao();
            }
        }
    
        /// <summary>
        /// Provisório: encerra comunicação do terminator caso a chave de número de innner do terminator seja ENCONTRADA
        /// </summary>
        private void FinalizarComunicacao()
        {
            try
            {
                // Closes the socket registered under INNER_INVALIDO with a zero timeout; any
                // failure, including a missing entry, is ignored.
                Equipamento.getInstanceInners()[Constante.INNER_INVALIDO].Cliente.Client.Close(0);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Drops as many bytes from the head of pacotesJaLidos as the frame just processed, by
        /// reversing, truncating and reversing back. Example: [a,b,c,d,e] and a 2-byte frame give
        /// [e,d,c,b,a], then [e,d,c], then [c,d,e]. Nothing is removed if the frame is longer than
        /// the buffer.
        /// </summary>
        private void RemoverDadosProcessados(byte[] pacotesRecebidos)
        {
            if (!(pacotesJaLidos.Length - pacotesRecebidos.Length < 0))
            {
                Array.Reverse(pacotesJaLidos);
                Array.Resize(ref pacotesJaLidos, pacotesJaLidos.Length - pacotesRecebidos.Length);
                Array.Reverse(pacotesJaLidos);
            }
        }

        /// <summary>
        /// Sorts the head of the pending buffer by its first bytes: 6,6,0 is an ACK, 21,21,0 a
        /// NACK, 0,7,1,6 a long ACK, and anything else data. A buffer too short for the comparisons
        /// throws and is treated as data.
        /// </summary>
        private TipoRespostaAbstract VerificarTipodeDados(byte[] pacote)
        {
            try
            {
                if (pacote[0] == 6 &&
                    pacote[1] == 6 &&
                    pacote[2] == 0)
                {
                    return TipoAck.getInstance();
                }
                else if (pacote[0] == 21 &&
                         pacote[1] == 21 &&
                         pacote[2] == 0)
                {
                    return TipoNack.getInstance();
                }
                else if (pacote[0] == 0 &&
                         pacote[1] == 7 &&
                         pacote[2] == 1 && pacote[3] == 6)
                {
                    return TipoLongAck.getInstance();
                }
                else return TipoDados.getInstance();
            }
            catch
            {
                return TipoDados.getInstance();
            }
        }

        #endregion

        #region Métodos privados

        /// <summary>
        /// Envia uma requisição para identificação do Inner
        /// </summary>
        /// <returns>True, caso o envio tenha ocorrido com sucesso</returns>
        public bool EnviaRequisicaoIdentificacao()
        {
            try
            {
                // Queues a request with command 216 that expects 23 bytes; the queued frame is
                // logged as sent ("E") before the socket write.
                pacoteDados.PreparandoDadosRecepcao(216, 23);
                NotificarObserver(pacoteDados.BufferSaida.Item(0), "E", DateTime.Now);

                // Replaces the entry under the current number with one in state
                // AguardandoDefinicao that holds this socket. Nagle's algorithm is turned off so
                // small frames go out at once.
                var innerAtual = new InnerClientConexao();
                innerAtual.Cliente = Cliente;
                innerAtual.Estado = AguardandoDefinicao.getInstance();
                innerAtual.Cliente.Client.NoDelay = true;
                AdicionarInnerConectado(innerAtual);
               
                // Starts the asynchronous read loop; RecebimentoCompleto re-arms it after each
                // read, so this call is what begins receiving for the connection.
                EsperandoDados();


                return (Cliente.Client.Send(pacoteDados.BufferSaida.Item(0))) > 0;
            }
            catch (SocketException)
            {
                TratarFalhaDeConexao();
                Trace.WriteLine("Socket cliente finalizado");
                return false;
            }
            catch (Exception error)
            {
                Utils.GravarErros(error);
                return false;
            }
            finally
            {
                // The queued frame is removed whether the send succeeded or failed, which keeps
                // index 0 free for the next request.
                pacoteDados.BufferSaida.Remover(0);
            }
        }

        /// <summary>
        /// Adiciona o cliente, para o número do inner informado.
        /// </summary>
        /// <param name="numeroInner">Número do inner</param>
        /// <returns>Verdadeiro, caso seja adicionado com sucesso</returns>
        public bool AdicionarCliente(int numeroInner)
        {
            // Adds an entry linking the number to this socket and this object only when the number
            // is not yet registered and a socket exists. An existing entry is left as it is, and
            // the result is true in every case.
            if (!Equipamento.getInstanceInners().ContainsKey(numeroInner) && cliente != null)
            {
                var innerCliente = new InnerClientConexao();
                innerCliente.Cliente = cliente;
                innerCliente.InnerAtual = this;

                Equipamento.getInstanceInners().Add(numeroInner, innerCliente);
            }
            return true;
        }

        /// <summary>
        /// Envia dados para a controladora
        /// </summary>
        /// <param name="numeroInner">Número único da controladora</param>
        /// <param name="comando">Comando a ser enviado para a controladora</param>
        /// <param name="pacote">Dados a serem enviados para a controladora</param>
        /// <returns>True se o envio foi realizado com sucesso</returns>
        public bool SendData(int numeroInner, byte comando, byte[] pacote)
        {
            try
            {
                // The mutex is held until the finally block, so sends and the handling of received
                // data never overlap.
                this.mutex.WaitOne();

                // Sending needs a connected socket, state Pronto and a command of at most 199;
                // commands above 199 go through ReceiveData.
                if (Equipamento.getInstanceInners()[this.numeroInner].Cliente.Connected 
                    && Equipamento.getInstanceInners()[this.numeroInner].Estado.GetType() == typeof(Pronto)
                    && comando <= 199)
                {
                    pacoteDados.PreparandoDadosTransmissao(comando, pacote);
                    if (pacoteDados.BufferSaida.Count() > 0)
                    {
                        comandoEsperado = comando;
                        NotificarObserver(pacoteDados.BufferSaida.Item(0), "E", DateTime.Now);
                        // The state moves to Transmissao, so further sends are refused until a
                        // reply or the timeout returns it to Pronto.
                        Equipamento.getInstanceInners()[this.numeroInner].Estado = Transmissao.getInstance();
                        tamanhoBytesEnviados = pacote == null ? 0 : pacote.Length;
                        // The timeout in timer ticks grows with payload size: TimeoutDelay 5 and
                        // 100 bytes give 5 + 100 × 0.02 = 7 ticks.
                        countTimeout = (long)(Equipamento.getInstanceInnerInterface().TimeoutDelay +
                            tamanhoBytesEnviados * 0.02);
                        
                        timerConexao.Enabled = true;
                        return (Equipamento.getInstanceInners()[this.numeroInner].Cliente.Client.Send(
                            pacoteDados.BufferSaida.Item(0)) > 0);
                    }
                }
                else
                {
                    // The failure is logged as "FS" unless the socket is found disconnected; in
                    // that case Disconnected is raised instead.
                    TratarFalha(comando, pacote.Length, "FS");
                }

                return false;
            }
            catch (Exception error)
            {
                pacoteDados.BufferSaida.Remover(0);
                TratarFalhaDeConexao();
                Utils.GravarErros(error);
                return false;
            }
            finally
            {
                // The prepared frame at index 0 is removed and the mutex released on every path.
                pacoteDados.BufferSaida.Remover(0);
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Envia uma resposta a controladora
        /// </summary>
        /// <param name="numeroInner">Número único da controladora</param>
        /// <param name="comando">Comando a ser enviado para a controladora</param>
        /// <param name="dado">Dados a enviar</param>
        /// <returns>True se o envio foi realizado com sucesso</returns>
        public bool SendResponse(int numeroInner, byte comando, byte dado)
        {
            // Sends a two-byte reply, data byte first and command second, with no mutex, state
            // check or timeout. The socket of the entry under this object's numeroInner is tried
            // first, then the object's own socket. When neither is connected, ParaComunicacao
            // reports the disconnection, and any exception yields false.
            var pacote = new byte[2];
            try
            {
                pacote[0] = dado;
                pacote[1] = comando;
                if (Equipamento.getInstanceInners().ContainsKey(this.numeroInner) &&
                    Equipamento.getInstanceInners()[this.numeroInner].Cliente.Connected)
                {
                    NotificarObserver(pacote, "E", DateTime.Now);
                    return (Equipamento.getInstanceInners()[this.numeroInner].Cliente.Client.Send(pacote)) > 0;
                }
                else if (cliente.Client.Connected)
                {
                    NotificarObserver(pacote, "E", DateTime.Now);
                    return (cliente.Client.Send(pacote)) > 0;
                }
                else
                {
                    ParaComunicacao();
                    return false;
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                pacote = null;
            }
        }

        /// <summary>
        /// Envia dados para a controladora
        /// </summary>
        /// <param name="numeroInner">Número único da controladora</param>
        /// <param name="comando">Comando a ser enviado para a controladora</param>
        /// <param name="pacote">Dados a serem enviados para a controladora</param>
        /// <param name="numeroPacote">Número do pacote</param>
        /// <returns>True se o envio foi realizado com sucesso</returns>
        public bool SendData(int numeroInner, byte comando, byte[] pacote, byte numeroPacote)
        {
            try
            {
                this.mutex.WaitOne();

                if (Equipamento.getInstanceInners().ContainsKey(numeroInner) &&
                    Equipamento.getInstanceInners()[this.numeroInner].Cliente.Connected 
                    && Equipamento.getInstanceInners()[this.numeroInner].Estado.GetType() == typeof(Pronto) 
                    && comando <= 199)
                {
                    // Same flow as the other overload, but the payload first passes through
                    // Utils.VerificaPacote and the frame carries numeroPacote.
                    pacote = Utils.VerificaPacote(pacote);
                    pacoteDados.PreparandoDadosTransmissao(comando, pacote, numeroPacote);
                    comandoEsperado = comando;
                    NotificarObserver(pacoteDados.BufferSaida.Item(0), "E", DateTime.Now);
                    Equipamento.getInstanceInners()[this.numeroInner].Estado = Transmissao.getInstance();
                    tamanhoBytesEnviados = pacote.Length;
                    countTimeout = (long)(Equipamento.getInstanceInnerInterface().TimeoutDelay +
                        tamanhoBytesEnviados * 0.02);
                    
                    timerConexao.Enabled = true;
                    return (Equipamento.getInstanceInners()[this.numeroInner].Cliente.Client.Send(
                        pacoteDados.BufferSaida.Item(0)) > 0);
                }

                TratarFalha(comando, pacote.Length, "FS");
                return false;
            }
            catch
            {
                TratarFalhaDeConexao();
                return false;
            }
            finally
            {
                pacoteDados.BufferSaida.Remover(0);
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Logs a failed request only while the connection is still up. The record is the command
        /// followed by the four BitConverter bytes of the length; for example, command 10 and
        /// length 300 give 10, 44, 1, 0, 0 on a little-endian machine.
        /// </summary>
        private void TratarFalha(byte comando, int tamanhoPacote, string falha)
        {
            try
            {
                if (!ParaComunicacao())
                {
                    byte[] pacote = new byte[5];
                    Array.Copy(BitConverter.GetBytes(tamanhoPacote), 0, pacote, 1, 4);
                    pacote[0] = comando;
                    NotificarObserver(pacote, falha, DateTime.Now);
                }
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Identifica se a conexão foi terminada, criando este status para o InnerClient.
        /// </summary>
        private bool ParaComunicacao()
        {
            try
            {
                // Returns true when the connection is gone. That is either a registered socket
                // that is not connected (statusConexao is cleared, stopping the read loop, and
                // Disconnected is raised) or an entry that vanished during the lookup. Returns
                // false while connected, when no entry or socket is registered, or on any other
                // error.
                if (Equipamento.getInstanceInners().ContainsKey(numeroInner)
                    && Equipamento.getInstanceInners()[numeroInner].Cliente != null
                    && !Equipamento.getInstanceInners()[numeroInner].Cliente.Connected)
                {
                    statusConexao = false;
                    Equipamento.getInstanceInnerInterface().RaiseDisconnected(numeroInner);
                    return true;
                }
                return false;
            }
            catch (KeyNotFoundException)
            {
                Trace.Write("O Inner já foi removido");
                return true;
            }
            catch (Exception)
            {
                Trace.WriteLine("Neste caso qualquer erro não aplica-se tratamento");
                return false;
            }
        }

        /// <summary>
        /// Recebe dados da controladora
        /// </summary>
        /// <param name="numeroInner">Número único da controladora</param>
        /// <param name="comando">Comando a ser enviado para a controladora</param>
        /// <param name="tamanhoResposta">Tamanho da resposta</param>
        /// <returns>True se o envio foi realizado com sucesso</returns>
        public bool ReceiveData(int numeroInner, byte comando, int tamanhoResposta)
        {
            try
            {
                this.mutex.WaitOne();
                tamanhoBytesAReceber = tamanhoResposta;

                // Receive requests need a command above 199 (0xC7), the other side of SendData's
                // limit, plus a connected socket and state Pronto.
                if (Equipamento.getInstanceInners()[this.numeroInner].Cliente.Connected && 
                    Equipamento.getInstanceInners()[this.numeroInner].Estado.GetType() == typeof(Pronto) && 
                    comando > 0XC7) //199
                {
                    pacoteDados.PreparandoDadosRecepcao(comando, tamanhoBytesAReceber);
                    comandoEsperado = comando;
                    tamanhoBytesAReceber = tamanhoResposta;
                    // bytesResposta is resized to the expected reply length, keeping existing
                    // contents up to that size.
                    Array.Resize(ref bytesResposta, tamanhoResposta);

                    NotificarObserver(pacoteDados.BufferSaida.Item(0), "E", DateTime.Now);

                    Equipamento.getInstanceInners()[this.numeroInner].Estado = Recepcao.getInstance();
                    // The timeout grows with the expected reply size, e.g. 5 + 1000 × 0.02 = 25
                    // ticks.
                    countTimeout = (long)(Equipamento.getInstanceInnerInterface().TimeoutDelay +
                        tamanhoResposta * 0.02);
                    timerConexao.Enabled = true;
                    return (Equipamento.getInstanceInners()[this.numeroInner].Cliente.Client.Send(
                        pacoteDados.BufferSaida.Item(0)) > 0);
                }

                // Refused requests are logged as "FR" while the connection is still up.
                TratarFalha(comando, tamanhoResposta, "FR");
                return false;
            }
            catch
            {
                TratarFalhaDeConexao();
                return false;
            }
            finally
            {
                pacoteDados.BufferSaida.Remover(0);
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Define o cliente para aguardar determinado evento
        /// </summary>
        private void EsperandoDados()
        {
            try
            {
                // Starts one asynchronous read of up to 1024 bytes into a new buffer on the shared
                // pacoteCliente; nothing starts once statusConexao is false. Socket errors return
                // the state to Pronto and check for disconnection.
                if (statusConexao)
                {
                    var callback = new AsyncCallback(RecebimentoCompleto);
                    pacoteCliente.socketCliente = cliente;
                    pacoteCliente.Pacotes = new byte[1024];
                    cliente.Client.BeginReceive(pacoteCliente.Pacotes, 0, pacoteCliente.Pacotes.Length,
                        SocketFlags.None,
                        callback, pacoteCliente);
                }
            }
            catch (ObjectDisposedException)
            {
                TratarFalhaDeConexao();
                Trace.WriteLine("Socket foi descartado");
            }
            catch (SocketException)
            {
                TratarFalhaDeConexao();
                Trace.WriteLine("Socket foi finalizado");
            }
            catch (Exception error)
            {
                Utils.GravarErros(error);
            }
        }

        private void TratarFalhaDeConexao()
        {
            // Returns the state to Pronto so new requests are accepted, then checks whether the
            // socket is disconnected.
            PassarParaEstadoPronto();
            ParaComunicacao();
        }

        private void PassarParaEstadoPronto()
        {
            // Skipped for negative numbers or unregistered inners.
            if (numeroInner >= 0 && Equipamento.getInstanceInners().ContainsKey(numeroInner))
            {
                Equipamento.getInstanceInners()[numeroInner].Estado = Pronto.getInstance();
            }
        }

        /// <summary>
        /// Quando finalizar a recepção, o sistema por meio de eventos realiza o tratamento do pacote recebido
        /// </summary>
        /// <param name="resultado">Resultado da recepção dos pacotes</param>
        private void RecebimentoCompleto(IAsyncResult resultado)
        {
            // Completions after Desconectar are ignored and the read is not re-armed, which ends
            // the read loop.
            if (statusConexao)
            {
                // Held while the bytes are parsed, so a concurrent SendData waits.
                mutex.WaitOne();
                byte[] pacotesRecebidos = new byte[0];
                int tamanhoPacote = 0;

                try
                {
                    var pacoteCliente = (PacoteTCPCliente) resultado.AsyncState;
                    // Zero bytes from EndReceive means the peer closed the connection;
                    // TratarFinAck handles it and the read is not re-armed.
                    tamanhoPacote = pacoteCliente.socketCliente.Client.EndReceive(resultado);

                    if (tamanhoPacote > 0)
                    {
                        // Processes pending Windows messages and pauses 5 ms before using the
                        // data.
                        Application.DoEvents();
                        Thread.Sleep(5);
                        pacotesRecebidos = pacoteCliente.Pacotes;
                        pacotesRecebidos = AdicionarDadosRecebidos(pacotesRecebidos, tamanhoPacote);

                        // Parsing starts only once at least 5 bytes are pending, the length of an
                        // ACK frame; fewer bytes wait for the next read.
                        if (pacotesJaLidos.Length >= 5)
                        {
                            LerPacote(pacotesRecebidos);
                        }

                        // Re-arms the read after each non-empty receive, which keeps the loop
                        // going.
                        EsperandoDados();
                    }
                    else
                    {
                        TratarFinAck();
                    }
                }
                catch (ObjectDisposedException)
                {
                    TratarFalhaDeConexao();
                    // Socket failures add the inner number to the shared socket-error list.
                    Equipamento.getInstanceErrosSocket().Add(numeroInner);
                    Trace.WriteLine("Socket foi descartado no recebimento de mensagens do Inner.");
                }
                catch (SocketException)
                {
                    TratarFalhaDeConexao();
                    Equipamento.getInstanceErrosSocket().Add(numeroInner);
                    Trace.WriteLine("Socket finalizado no recebimento de mensagens do Inner.");
                }
                catch (Exception error)
                {
                    Utils.GravarErros(error);
                }
                finally
                {
                    pacotesRecebidos = null;
                    // Segue contando o timeout enquanto o comando enviado não foi respondido
                    timerConexao.Enabled = tamanhoPacote > 0 && countTimeout > -1;
                    mutex.ReleaseMutex();
                }
            }
        }

        private void TratarFinAck()
        {
            try
            {
                // Logs an empty "FINACK" record and raises Disconnected for this inner.
                NotificarObserver(new byte[0], "FINACK", DateTime.Now);
                Equipamento.getInstanceInnerInterface().RaiseDisconnected(numeroInner);

            }
            catch (KeyNotFoundException)
            {
                Trace.WriteLine("O número do inner não está cadastrado no dicionário");
            }
            catch (Exception error)
            {
                Utils.GravarErros(error);
            }
        }

        /// <summary>
        /// Desconecta o cliente do Inner
        /// </summary>
        public void Desconectar()
        {
            try
            {
                // Only clears statusConexao. The socket stays open, but the read loop stops at its
                // next completion and no new read starts.
                statusConexao = false;
            }
            catch (ObjectDisposedException)
            {
                Trace.Write("Erro de socket não será tratado, sempre ocorrerá quando o inner for desconectado");
            }
            catch (SocketException)
            {
                Trace.Write("Erro de socket não será tratado, sempre ocorrerá quando o inner for desconectado");
            }
            catch (Exception error)
            {
                Utils.GravarErros(error);
            }
        }

        private void LerPacote(byte[] pacote)
        {
            var pacotesRecebidos = pacote;
            TipoRespostaAbstract tipoRecebido;

            // Cuts frames from the head of pacotesJaLidos until the buffer is empty or the
            // response type returns an empty array, meaning the head is incomplete or belongs to
            // another inner. Each frame is logged as received ("R"), processed, then removed, so
            // the next pass sorts the following frame.
            bool continuarLendo = true;
            do
            {
                tipoRecebido = VerificarTipodeDados(pacotesJaLidos);
                pacotesRecebidos = tipoRecebido.TratarPacoteRecebido(ref pacotesJaLidos, this);

                if (pacotesRecebidos.Length > 0)
                {
                    NotificarObserver(pacotesRecebidos, "R", DateTime.Now);
                    ProcessarPacote(pacotesRecebidos, tipoRecebido);
                    RemoverDadosProcessados(pacotesRecebidos);

                }
                else
                {
                    continuarLendo = false;
                }
            } while (continuarLendo && pacotesJaLidos.Length != 0);
        }

        #endregion

        #region Operações de Observers

        /// <summary>
        /// Classe para adicionar um log na listagem de Observer
        /// </summary>
        /// <param name="conteudoLog">Classe para salvar o log</param>
        public void AnexarObserver(IObservarLog conteudoLog)
        {
            geradorDeLogs.Add(conteudoLog);
        }

        /// <summary>
        /// Classe para remover um log na listagem de Observer
        /// </summary>
        /// <param name="conteudoLog">Classe para salvar o log</param>
        public void RemoverObserver(IObservarLog conteudoLog)
        {
            geradorDeLogs.Remove(conteudoLog);
        }

        /// <summary>
        /// Salva os dados das transações para um arquivo de log para rastro dos dados
        /// </summary>
        /// <param name="pacote">Dados a serem armazenados para log</param>
        /// <param name="data">Horário que o log ocorreu</param>
        /// <param name="tipo">Tipo que descreve o envio (E) ou recepção (R)</param>
        public void NotificarObserver(byte[] pacote, string tipo, DateTime data)
        {
            // Observers are called only when logging is on in the shared configuration. Each gets
            // the bytes, the type code ("E", "R", "FS", "FR" or "FINACK" in this class), the inner
            // number and the time.
            if (Equipamento.getInstanceConfiguracao().IsGravarLog)
                foreach (var observer in geradorDeLogs)
                    observer.Gravar(pacote, tipo, numeroInner, data);
        }

        #endregion
    }

    /// <summary>
    /// Define os dados necessários para conexão com o Inner
    /// </summary>
    public class PacoteTCPCliente
    {
        private byte[] pacotes;
        private TcpClient clienteSocket;
        
        public PacoteTCPCliente()
        {
            // Starts with a 4000-byte buffer; EsperandoDados replaces it with a 1024-byte one
            // before each read.
            pacotes = new byte[4000];
        }

        public TcpClient socketCliente
        {
            get { return clienteSocket; }
            set { clienteSocket = value; }
        }

        public byte[] Pacotes
        {
            get
            {
                // A null buffer yields a fresh 4000-byte array that is not stored.
                if (pacotes != null)
                    return pacotes;
                else return new byte[4000];
            }
            set
            {
                // Null is replaced with a 4000-byte array, so the stored buffer is never null.
                if (value != null)
                {
                    pacotes = value;
                }
                else pacotes = new byte[4000];
            }
        }
    }
}
