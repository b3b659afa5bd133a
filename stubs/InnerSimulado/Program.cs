// Substituto (stand-in) da controladora Inner: programa de console que conecta a controladora simulada à biblioteca.
using System;

namespace Brimeno.Inner.Simulado
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Uso: InnerSimulado <host> <porta> <numero>");
                return 1;
            }

            var inner = new InnerSimulado(int.Parse(args[2]));
            inner.Conectar(args[0], int.Parse(args[1]));
            Console.WriteLine("Comandos: online <cartão>, offline <cartão>, brimeno <cartão>, sair");

            string linha;
            while ((linha = Console.ReadLine()) != null)
            {
                string[] partes = linha.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (partes.Length == 1 && partes[0] == "sair")
                    break;
                if (partes.Length == 2 && partes[0] == "online")
                    inner.EnviarBilheteOnline(partes[1]);
                else if (partes.Length == 2 && (partes[0] == "offline" || partes[0] == "brimeno"))
                    inner.EnviarBilheteOffline(partes[1], partes[0] == "brimeno");
                else if (partes.Length > 0)
                    Console.WriteLine("Comandos: online <cartão>, offline <cartão>, brimeno <cartão>, sair");
            }

            inner.Fechar();
            return 0;
        }
    }
}
