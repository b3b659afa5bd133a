/*
 * Checks rules the communication depends on. TratadorDeDados must frame outgoing data and data
 * requests correctly, and TipoDados must deliver only complete frames meant for this Inner. Calls
 * naming an unknown Inner must return false, and an Inner that reconnects must be reached on its
 * new connection. An online ticket that arrives while a command is pending must be delivered
 * without blocking later commands. The network tests open the interface on Porta and use the
 * simulated Inner as the controller.
 */
using System.Linq;
using System.Text;
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.Interface;
using Brimeno.Inner.TiposResposta;
using Xunit;

namespace Brimeno.Inner.Tests
{
    /// <summary>
    /// Regras em que os trabalhos se apoiam: montagem dos quadros, leitura dos dados, inners desconhecidos e reconexão
    /// </summary>
    public class RegrasTests : TestesComInner
    {
        [Fact]
        public void TratadorDeDados_QuadroSimplesEPedidoDeDados()
        {
            var tratador = new TratadorDeDados();
            tratador.PreparandoDadosTransmissao(10, new byte[] { 1, 2 });
            tratador.PreparandoDadosRecepcao(220, 300);

            // A simple frame is length, command and data: 3 header bytes plus 2 data bytes give
            // length 5.
            Assert.Equal(new byte[] { 0, 5, 10, 1, 2 }, tratador.BufferSaida.Item(0));
            // The requested response size is sent in two bytes: 300 is 1*256 + 44.
            Assert.Equal(new byte[] { 0, 5, 220, 1, 44 }, tratador.BufferSaida.Item(1));
        }

        [Fact]
        public void TratadorDeDados_BlocosDe500ComDeslocamentoETotal_136SemTotal()
        {
            var tratador = new TratadorDeDados();
            tratador.PreparandoDadosTransmissao(50, new byte[1200], 2);
            tratador.PreparandoDadosTransmissao(136, new byte[600], 0);

            // The 1200 bytes split into 3 blocks of at most 500 and the 600 bytes into 2, giving 5
            // frames in all.
            Assert.Equal(5, tratador.BufferSaida.Count());
            // A block frame has a 9-byte header, so the first block is 0x01FD = 509 bytes long.
            // Its offset is 0 and the total is 0x04B0 = 1200.
            Assert.Equal(new byte[] { 1, 0xFD, 0, 3, 0, 0, 4, 0xB0, 50 }, tratador.BufferSaida.Item(0).Take(9));
            Assert.Equal(new byte[] { 1, 0xFD, 0, 3, 1, 0xF4, 4, 0xB0, 50 }, tratador.BufferSaida.Item(1).Take(9));
            // The last block of command 50 starts at offset 0x03E8 = 1000 and carries the
            // remaining 200 bytes, so its length is 209.
            Assert.Equal(new byte[] { 0, 209, 0, 3, 3, 0xE8, 4, 0xB0, 50 }, tratador.BufferSaida.Item(2).Take(9));
            // Command 136 leaves the total bytes at zero. Its second block starts at offset 500
            // and holds the last 100 bytes.
            Assert.Equal(new byte[] { 0, 109, 0, 1, 1, 0xF4, 0, 0, 136 }, tratador.BufferSaida.Item(4).Take(9));
        }

        [Fact]
        public void TipoDados_QuadroIncompletoOuDeOutroInnerNaoEhEntregue()
        {
            var cliente = new InnerClient { NumeroInner = 3 };
            // Byte 2 = 2 addresses Inner 3, and the declared length of 8 matches the array.
            byte[] quadro = { 0, 8, 2, 201, 0, 0, 0, 9 };
            // The declared length of 9 exceeds the 8 bytes present.
            byte[] incompleto = { 0, 9, 2, 201, 0, 0, 0, 9 };
            // Byte 2 = 4 addresses Inner 5, not the client's Inner 3.
            byte[] outroInner = { 0, 8, 4, 201, 0, 0, 0, 9 };

            Assert.Equal(quadro, TipoDados.getInstance().TratarPacoteRecebido(ref quadro, cliente));
            Assert.Empty(TipoDados.getInstance().TratarPacoteRecebido(ref incompleto, cliente));
            Assert.Empty(TipoDados.getInstance().TratarPacoteRecebido(ref outroInner, cliente));
        }

        [Fact]
        public void ChamadasParaInnerDesconhecidoRespondemFalso()
        {
            var inner = new BlockingInterface();
            inner.InitComm(Porta);
            byte[] pacote = { 1 };

            // No Inner 99 is ever connected, so each overload must fail instead of throwing.
            Assert.False(inner.SendData(99, 10, ref pacote));
            Assert.False(inner.SendData(99, 10, ref pacote, 0));
            Assert.False(inner.ReceiveData(99, 201, ref pacote, 1));
            Assert.False(inner.SendResponse(99, 6));
        }

        [Fact]
        public void InnerQueReconectaComOMesmoNumero_UsaANovaConexao()
        {
            var inner = new BlockingInterface();
            inner.InitComm(Porta);
            var antigo = ConectarInner(12);
            var conexaoAntiga = Equipamento.getInstanceInners()[12];
            var novo = new Simulado.InnerSimulado(12);
            novo.Conectar("127.0.0.1", Porta);
            // The entry for Inner 12 is swapped only after the new connection has identified.
            Assert.True(Esperar(() => Equipamento.getInstanceInners()[12] != conexaoAntiga));

            byte[] pacote = { 7, 8 };
            Assert.True(inner.SendData(12, 10, ref pacote));
            Assert.Equal(pacote, novo.DadosArmazenados);
            // The first simulated Inner must not receive data meant for the new connection.
            Assert.Empty(antigo.DadosArmazenados);
        }

        [Fact]
        public void BilheteDuranteComandoPendente_EhEntregue()
        {
            var assincrona = new AssincronaInterface();
            assincrona.InitComm(Porta);
            var simulado = ConectarInner(13);
            // The simulated Inner never answers command 40, which keeps that command pending.
            simulado.ComandosIgnorados.Add(40);
            byte[] pacote = { 1 };
            byte[] bilhete = null;

            Assert.True(assincrona.SendData(13, 40, ref pacote));
            simulado.EnviarBilheteOnline("555");
            // The ticket reply for command 207 has 22 bytes: the card number padded on the left.
            Assert.True(Esperar(() => assincrona.ReceiveData(13, 207, ref bilhete, 22)));
            Assert.EndsWith("555", Encoding.ASCII.GetString(bilhete));

            // O bilhete não cancela o timeout do comando pendente: o Inner volta a aceitar comandos
            bool valido = false;
            Assert.True(Esperar(() => !assincrona.VerificaRetorno(13, 40, ref bilhete, ref valido) && valido));
            Assert.True(assincrona.SendData(13, 10, ref pacote));
        }
    }
}
