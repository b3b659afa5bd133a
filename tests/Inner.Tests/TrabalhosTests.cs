/*
 * Runs one xUnit test per library job against InnerSimulado peers, covering connecting and
 * identifying, blocking and block-wise SendData, ReceiveData, online and offline tickets, the
 * asynchronous interface, disconnection and log files. Each test first calls InitComm on the port
 * inherited from the base class, then connects a simulated controller by number, and only then
 * issues commands. Most tests configure the peer's ComandosRecusados or ComandosIgnorados sets to
 * get NACKs or missing replies, and check the boolean results and the bytes the peer stored or
 * returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.Estados;
using Brimeno.Inner.Interface;
using Xunit;

namespace Brimeno.Inner.Tests
{
    /// <summary>
    /// Um teste por trabalho da biblioteca, com a controladora simulada como par
    /// </summary>
    public class TrabalhosTests : TestesComInner
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets a fresh
        /// BlockingInterface.
        /// </summary>
        private readonly BlockingInterface inner = new BlockingInterface();

        [Fact]
        public void InnerConectadoIdentificadoERegistradoPeloNumero_PortaEmUsoFalha()
        {
            Assert.True(inner.InitComm(Porta));
            ConectarInner(5);

            Assert.IsType<Pronto>(Equipamento.getInstanceInners()[5].Estado);
            // A second interface on a port that is already listening must fail to start.
            Assert.False(new BlockingInterface().InitComm(Porta));

            // Identificação que chega em dois pedaços, o último com menos de 5 bytes
            var controladora = new System.Net.Sockets.TcpClient("127.0.0.1", Porta) { NoDelay = true };
            // Consumes the 5 bytes the library writes to a new connection before the frame is
            // sent.
            controladora.GetStream().Read(new byte[5], 0, 5);
            byte[] quadro = new byte[30];
            quadro[1] = 30;
            quadro[2] = 20;
            quadro[3] = 216;
            // The 30-byte frame goes out as 28 bytes, then the last 2 after a pause. The library
            // must join both chunks before registering the controller as 21.
            controladora.GetStream().Write(quadro, 0, 28);
            System.Threading.Thread.Sleep(200);
            controladora.GetStream().Write(quadro, 28, 2);
            Assert.True(Esperar(() => Equipamento.getInstanceInners().ContainsKey(21)));
        }

        [Fact]
        public void SendData_AckVerdadeiro_NackETimeoutFalsos()
        {
            inner.InitComm(Porta);
            var simulado = ConectarInner(2);
            simulado.ComandosRecusados.Add(20);
            simulado.ComandosIgnorados.Add(30);
            byte[] pacote = { 1, 2, 3 };

            Assert.True(inner.SendData(2, 10, ref pacote));
            Assert.Equal(pacote, simulado.DadosArmazenados);
            // Command 20 is refused by the peer (NACK) and command 30 gets no answer (timeout),
            // and each returns false.
            Assert.False(inner.SendData(2, 20, ref pacote));
            Assert.False(inner.SendData(2, 30, ref pacote));
            // Depois do timeout o Inner volta a aceitar comandos
            Assert.True(inner.SendData(2, 10, ref pacote));
        }

        [Fact]
        public void SendDataEmBlocos_ChegaInteiro_NackFalso()
        {
            inner.InitComm(Porta);
            var simulado = ConectarInner(3);
            // 1200 bytes whose values wrap every 256 (0..255, 0..255, ...), so the data must go
            // out in blocks and come back in order.
            byte[] pacote = Enumerable.Range(0, 1200).Select(i => (byte)i).ToArray();

            simulado.ComandosRecusados.Add(51);

            Assert.True(inner.SendData(3, 50, ref pacote, 0));
            Assert.Equal(pacote, simulado.DadosArmazenados);
            Assert.False(inner.SendData(3, 51, ref pacote, 0));
        }

        [Fact]
        public void ReceiveData_RetornaOsDadosDaControladora_NackFalso()
        {
            inner.InitComm(Porta);
            var simulado = ConectarInner(4);
            simulado.ComandosRecusados.Add(203);
            byte[] pacote = Encoding.ASCII.GetBytes("abc");
            // Stores "abc" in the peer so that a later read has known data.
            inner.SendData(4, 10, ref pacote);

            byte[] resposta = null;
            Assert.False(inner.ReceiveData(4, 203, ref resposta, 5));
            Assert.True(inner.ReceiveData(4, 201, ref resposta, 5));
            // The peer returns its stored bytes zero-padded to the requested length of 5: "abc"
            // becomes 97, 98, 99, 0, 0.
            Assert.Equal(new byte[] { 97, 98, 99, 0, 0 }, resposta);
        }

        [Fact]
        public void BilheteOnline_LidoCom207EConfirmado()
        {
            inner.InitComm(Porta);
            var simulado = ConectarInner(6);
            simulado.EnviarBilheteOnline("12345678");

            byte[] bilhete = null;
            // The ticket only shows up after the peer's message arrives, so the read is retried
            // until it succeeds. The number is left-padded with zeros to 22 characters.
            Assert.True(Esperar(() => inner.ReceiveData(6, 207, ref bilhete, 22)));
            Assert.Equal("0000000000000012345678", Encoding.ASCII.GetString(bilhete));
            // After the ticket is read, the library must have answered the peer with the
            // confirmation that the peer records as "06-CF".
            Assert.True(Esperar(() => simulado.Respostas.Contains("06-CF")));
        }

        [Fact]
        public void BilhetesOffline_UmDeCadaVez_OSegundoSoDepoisDaResposta()
        {
            inner.InitComm(Porta);
            var simulado = ConectarInner(7);
            simulado.EnviarBilheteOffline("987654", false);
            simulado.EnviarBilheteOffline("1234567890", true);

            byte[] bilhete = null;
            Assert.True(Esperar(() => inner.ReceiveData(7, 204, ref bilhete, 16)));
            // The first ticket, "987654", is left-padded with zeros to 16 characters.
            Assert.Equal("0000000000987654", Encoding.ASCII.GetString(bilhete));
            System.Threading.Thread.Sleep(300);
            // The second ticket is held back while the first is still unanswered, even after 300
            // ms.
            Assert.False(inner.ReceiveDataNoResponse(7, 204, ref bilhete, 16));

            Assert.True(inner.SendResponse(7, 6));
            Assert.True(Esperar(() => inner.ReceiveDataNoResponse(7, 204, ref bilhete, 16)));
            // Only after SendResponse does the second ticket arrive. Because of its flag it is
            // padded on the right with NUL characters up to 16 instead of with leading zeros.
            Assert.Equal("1234567890\0\0\0\0\0\0", Encoding.ASCII.GetString(bilhete));
        }

        [Fact]
        public void Assincrona_VerificaRetornoDaAckEDosDados()
        {
            var assincrona = new AssincronaInterface();
            assincrona.InitComm(Porta);
            var simulado = ConectarInner(8);
            byte[] pacote = Encoding.ASCII.GetBytes("xyz");
            byte[] retorno = null;
            bool valido = true;

            // With nothing pending, VerificaRetorno returns false and sets valido to false.
            Assert.False(assincrona.VerificaRetorno(8, 10, ref retorno, ref valido));
            Assert.False(valido);

            // The asynchronous SendData returns as soon as the command is sent. The ACK is
            // collected later by polling VerificaRetorno.
            Assert.True(assincrona.SendData(8, 10, ref pacote));
            Assert.True(Esperar(() => assincrona.VerificaRetorno(8, 10, ref retorno, ref valido)));

            Assert.True(assincrona.ReceiveData(8, 202, ref retorno, 3));
            Assert.True(Esperar(() => assincrona.VerificaRetorno(8, 202, ref retorno, ref valido)));
            Assert.Equal(pacote, retorno);

            // O bilhete pedido sem pacote é entregue pelo VerificaRetorno
            simulado.EnviarBilheteOnline("4321");
            // This overload takes no buffer. The ticket bytes arrive through VerificaRetorno, and
            // EndsWith is used because of the padding.
            Assert.True(Esperar(() => assincrona.ReceiveData(8, 207, 22)));
            Assert.True(assincrona.VerificaRetorno(8, 207, ref retorno, ref valido));
            Assert.EndsWith("4321", Encoding.ASCII.GetString(retorno));
        }

        [Fact]
        public void Desconexao_RemoveOInner_FinishCommFechaAsConexoes()
        {
            inner.InitComm(Porta);
            var simulado = ConectarInner(9);
            var outro = ConectarInner(10);
            byte[] pacote = { 1 };

            simulado.Fechar();
            Assert.True(Esperar(() => !Equipamento.getInstanceInners().ContainsKey(9)));
            // A controller removed from the registry can no longer be sent to.
            Assert.False(inner.SendData(9, 10, ref pacote));

            Assert.True(inner.FinishComm());
            Assert.True(Esperar(() => !outro.Conectado));
            Assert.Empty(Equipamento.getInstanceInners());
        }

        [Fact]
        public void ComLogLigado_ArquivoGuardaOsPacotesEnviadosERecebidos()
        {
            string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InnerLog.txt");
            // The file is deleted first so that the assertions see only this test's writes.
            File.Delete(arquivo);
            Equipamento.getInstanceConfiguracao().IsGravarLog = true;
            try
            {
                inner.InitComm(Porta);
                ConectarInner(11);
                byte[] pacote = Encoding.ASCII.GetBytes("LOG");
                inner.SendData(11, 10, ref pacote);
            }
            finally
            {
                // The configuration is a shared static, so logging is switched off even if a step
                // fails, and it does not leak into other tests.
                Equipamento.getInstanceConfiguracao().IsGravarLog = false;
            }

            string log = File.ReadAllText(arquivo);
            // Lines begin with the controller number (-1 before identification) and E or R for the
            // direction. In the second line, 0A is command 10 and 4C 4F 47 is "LOG".
            Assert.Contains("-1 E 00 05 D8 00 17", log);
            Assert.Contains("11 E 00 06 0A 4C 4F 47", log);
            Assert.Contains("11 R 06 06 00 0A 00", log);

            // GravarErros writes to InnerErros.txt, a different file in the same base directory.
            Utils.GravarErros(new InvalidOperationException("erro de teste"));
            Assert.Contains("erro de teste", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InnerErros.txt")));
        }
    }
}
