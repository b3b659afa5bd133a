/*
 * Shared base for the Inner tests: each test gets a loopback port the operating system reports as
 * free, connects simulated controllers to it, and polls the static registry from
 * Equipamento.getInstanceInners until the library has registered them. That registry and the
 * interface are static and shared, so parallel test runs are disabled for the assembly, and
 * Dispose ends communication after every test.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.Simulado;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimeno.Inner.Tests
{
    /// <summary>
    /// Base dos testes: uma porta livre de 127.0.0.1 por teste e controladoras simuladas como pares
    /// </summary>
    public abstract class TestesComInner : IDisposable
    {
        protected readonly int Porta = PortaLivre();

        private static int PortaLivre()
        {
            // Port 0 makes the operating system pick an unused port. The listener is stopped right
            // away so the library can bind the same number afterwards.
            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            int porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
            escuta.Stop();
            return porta;
        }

        /// <summary>
        /// Conecta uma controladora simulada e aguarda a biblioteca registrá-la pelo seu número
        /// </summary>
        protected InnerSimulado ConectarInner(int numero)
        {
            var simulado = new InnerSimulado(numero);
            simulado.Conectar("127.0.0.1", Porta);
            // The library registers the controller on its own thread after reading its
            // identification, so the test polls instead of checking once.
            Assert.True(Esperar(() => Equipamento.getInstanceInners().ContainsKey(numero)));
            return simulado;
        }

        protected static bool Esperar(Func<bool> condicao)
        {
            var relogio = Stopwatch.StartNew();
            while (!condicao())
            {
                // Gives up after 10 seconds and returns false, so a failed wait becomes a failed
                // assertion rather than a hung test.
                if (relogio.Elapsed.TotalSeconds > 10)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            // Closes every connection so the next test starts with an empty registry and its own
            // port.
            Equipamento.getInstanceInnerInterface().FinishComm();
        }
    }
}
