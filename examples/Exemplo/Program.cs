/*
 * Sends the command-line text to an Inner, reads it back and prints its tickets until the Inner
 * disconnects. Connection and disconnection are both detected by polling the shared dictionary
 * from Equipamento.getInstanceInners() every 100 ms. Online tickets (command 207) are only
 * printed, while offline tickets (command 204) also get a SendResponse.
 */
using System;
using System.Text;
using System.Threading;
using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.Interface;

namespace Brimeno.Inner.Exemplo
{
    /// <summary>
    /// Exemplo de uso da biblioteca: envia um texto ao Inner, lê-o de volta e mostra os bilhetes até o Inner desconectar.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Requires port, Inner number and text, in that order; with fewer arguments it prints
            // the usage and exits with code 1.
            if (args.Length < 3)
            {
                Console.WriteLine("Uso: Exemplo <porta> <numeroInner> <texto>");
                return 1;
            }
            int numeroInner = int.Parse(args[1]);
            byte[] texto = Encoding.ASCII.GetBytes(args[2]);

            var inner = new BlockingInterface();
            Equipamento.getInstanceConfiguracao().IsGravarLog = true;
            // A false return from InitComm is reported as the port being in use, and the program
            // exits with code 1.
            if (!inner.InitComm(int.Parse(args[0])))
            {
                Console.WriteLine("Porta em uso");
                return 1;
            }

            Console.WriteLine("Aguardando o Inner " + numeroInner);
            // The Inner counts as connected once its number is a key in the shared dictionary;
            // there is no timeout, so this waits forever if it never appears.
            while (!Equipamento.getInstanceInners().ContainsKey(numeroInner))
                Thread.Sleep(100);

            Console.WriteLine("SendData: " + (inner.SendData(numeroInner, 10, ref texto) ? "ACK" : "sem ACK"));

            byte[] pacote = null;
            // The buffer starts as null and is filled through ref; the expected length equals the
            // sent text, e.g. "abc" expects 3 bytes.
            if (inner.ReceiveData(numeroInner, 201, ref pacote, texto.Length))
                Console.WriteLine("ReceiveData: " + Encoding.ASCII.GetString(pacote));

            // The loop ends only when the Inner's number is removed from the shared dictionary.
            while (Equipamento.getInstanceInners().ContainsKey(numeroInner))
            {
                if (inner.ReceiveDataNoResponse(numeroInner, 207, ref pacote, 22))
                    Console.WriteLine("Bilhete online: " + Encoding.ASCII.GetString(pacote));
                if (inner.ReceiveDataNoResponse(numeroInner, 204, ref pacote, 16))
                {
                    // Trailing NUL bytes are trimmed from offline tickets only; online tickets are
                    // printed as received.
                    Console.WriteLine("Bilhete offline: " + Encoding.ASCII.GetString(pacote).TrimEnd('\0'));
                    inner.SendResponse(numeroInner, 6);
                }
                Thread.Sleep(100);
            }

            Console.WriteLine("Inner desconectado");
            inner.FinishComm();
            return 0;
        }
    }
}
