// Substituto (stand-in) da controladora Inner: o equipamento não existe nesta máquina.
// Faz o lado da controladora no protocolo da biblioteca, calculando cada resposta do que recebe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Brimeno.Inner.Simulado
{
    /// <summary>
    /// Controladora Inner simulada: conecta-se à biblioteca como o Inner de número informado e responde ao que recebe
    /// </summary>
    public class InnerSimulado
    {
        private TcpClient cliente = new TcpClient();
        private int numero;
        private bool conectado;
        private bool bilheteOfflinePendente;
        private byte[] dadosArmazenados = new byte[0];
        private MemoryStream blocos = new MemoryStream();
        private HashSet<byte> comandosRecusados = new HashSet<byte>();
        private HashSet<byte> comandosIgnorados = new HashSet<byte>();
        private Queue<byte[]> bilhetesOffline = new Queue<byte[]>();
        private List<string> respostas = new List<string>();

        public InnerSimulado(int numero)
        {
            this.numero = numero;
        }

        /// <summary>
        /// Comandos respondidos com NACK
        /// </summary>
        public HashSet<byte> ComandosRecusados
        {
            get { return comandosRecusados; }
        }

        /// <summary>
        /// Comandos que ficam sem resposta
        /// </summary>
        public HashSet<byte> ComandosIgnorados
        {
            get { return comandosIgnorados; }
        }

        /// <summary>
        /// Dados do último comando recebido (juntando os blocos)
        /// </summary>
        public byte[] DadosArmazenados
        {
            get { return dadosArmazenados; }
        }

        /// <summary>
        /// Respostas recebidas da biblioteca, em hexadecimal (ex.: "06-CF")
        /// </summary>
        public string[] Respostas
        {
            get { lock (respostas) return respostas.ToArray(); }
        }

        public bool Conectado
        {
            get { return conectado; }
        }

        public void Conectar(string host, int porta)
        {
            cliente.Connect(host, porta);
            cliente.NoDelay = true;
            conectado = true;
            new Thread(Ler) { IsBackground = true }.Start();
        }

        public void Fechar()
        {
            cliente.Close();
        }

        public void EnviarBilheteOnline(string cartao)
        {
            Enviar(Quadro(207, 0, Encoding.ASCII.GetBytes(Digitos(cartao, 22))));
        }

        /// <summary>
        /// Enfileira um bilhete offline: o próximo só é enviado depois da resposta 06 CC
        /// </summary>
        public void EnviarBilheteOffline(string cartao, bool padraoBrimeno)
        {
            string digitos = padraoBrimeno ? Digitos(cartao, 10) : Digitos(cartao, 16);
            if (padraoBrimeno)
                digitos = digitos.Substring(0, 6) + "000000" + digitos.Substring(6);

            lock (bilhetesOffline)
            {
                bilhetesOffline.Enqueue(Quadro(204, (byte)(padraoBrimeno ? 2 : 1), Encoding.ASCII.GetBytes(digitos)));
                EnviarProximoBilheteOffline();
            }
        }

        private void EnviarProximoBilheteOffline()
        {
            if (!bilheteOfflinePendente && bilhetesOffline.Count > 0)
            {
                bilheteOfflinePendente = true;
                Enviar(bilhetesOffline.Dequeue());
            }
        }

        private static string Digitos(string cartao, int tamanho)
        {
            cartao = cartao.PadLeft(tamanho, '0');
            return cartao.Substring(cartao.Length - tamanho);
        }

        /// <summary>
        /// Quadro de dados: HH LL II CMD P1 00 00 dados
        /// </summary>
        private byte[] Quadro(byte comando, byte p1, byte[] dados)
        {
            var quadro = new byte[7 + dados.Length];
            quadro[0] = (byte)(quadro.Length >> 8);
            quadro[1] = (byte)quadro.Length;
            quadro[2] = (byte)(numero - 1);
            quadro[3] = comando;
            quadro[4] = p1;
            Array.Copy(dados, 0, quadro, 7, dados.Length);
            return quadro;
        }

        private void Enviar(byte[] pacote)
        {
            lock (cliente)
            {
                Console.WriteLine("E " + BitConverter.ToString(pacote));
                cliente.Client.Send(pacote);
            }
        }

        private void Ler()
        {
            var recebidos = new List<byte>();
            var leitura = new byte[4096];
            try
            {
                while (true)
                {
                    if (recebidos.Count > 0 && !cliente.Client.Poll(500000, SelectMode.SelectRead))
                    {
                        // O cabeçalho pede mais bytes do que chegaram
                        Responder(0x15, recebidos.Count > 2 ? recebidos[2] : (byte)0);
                        recebidos.Clear();
                    }
                    int lidos = cliente.Client.Receive(leitura);
                    if (lidos == 0)
                        break;
                    for (int i = 0; i < lidos; i++)
                        recebidos.Add(leitura[i]);
                    while (recebidos.Count >= 2 && TratarPacote(recebidos))
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            conectado = false;
            Console.WriteLine("Conexão encerrada");
        }

        /// <summary>
        /// Trata o primeiro pacote recebido, se estiver completo
        /// </summary>
        /// <returns>True se um pacote foi tratado</returns>
        private bool TratarPacote(List<byte> recebidos)
        {
            if (recebidos[0] > 1)
            {
                // Resposta a um bilhete: RR CMD
                string resposta = BitConverter.ToString(recebidos.GetRange(0, 2).ToArray());
                recebidos.RemoveRange(0, 2);
                Console.WriteLine("R " + resposta);
                lock (respostas)
                    respostas.Add(resposta);
                if (resposta == "06-CC")
                {
                    lock (bilhetesOffline)
                    {
                        bilheteOfflinePendente = false;
                        EnviarProximoBilheteOffline();
                    }
                }
                return true;
            }

            int tamanho = recebidos[0] * 256 + recebidos[1];
            if (tamanho < 3)
            {
                Responder(0x15, recebidos.Count > 2 ? recebidos[2] : (byte)0);
                recebidos.Clear();
                return false;
            }
            if (recebidos.Count < tamanho)
                return false;

            byte[] pacote = recebidos.GetRange(0, tamanho).ToArray();
            recebidos.RemoveRange(0, tamanho);
            Console.WriteLine("R " + BitConverter.ToString(pacote));

            bool bloco = pacote[2] == 0 && tamanho >= 9;
            byte comando = bloco ? pacote[8] : pacote[2];
            if (comandosIgnorados.Contains(comando))
                return true;
            if (comandosRecusados.Contains(comando))
            {
                Responder(0x15, comando);
                return true;
            }

            if (tamanho == 5 && comando > 199)
                ResponderDados(comando, pacote[3] * 256 + pacote[4]);
            else if (bloco)
                ReceberBloco(pacote);
            else
            {
                dadosArmazenados = new byte[tamanho - 3];
                Array.Copy(pacote, 3, dadosArmazenados, 0, dadosArmazenados.Length);
                Responder(0x06, comando);
            }
            return true;
        }

        /// <summary>
        /// Bloco: HH LL 00 NN OH OL TH TL CMD dados (TH TL zerados no comando 136: bloco menor que 500 é o último)
        /// </summary>
        private void ReceberBloco(byte[] pacote)
        {
            int deslocamento = pacote[4] * 256 + pacote[5];
            int total = pacote[6] * 256 + pacote[7];
            int tamanhoBloco = pacote.Length - 9;

            if (deslocamento == 0)
                blocos = new MemoryStream();
            blocos.Position = deslocamento;
            blocos.Write(pacote, 9, tamanhoBloco);

            if (total > 0 ? deslocamento + tamanhoBloco >= total : tamanhoBloco < 500)
            {
                dadosArmazenados = blocos.ToArray();
                Responder(0x06, pacote[8]);
            }
            else
            {
                Enviar(new byte[] { 0x00, 0x07, 0x01, 0x06, 0x00, 0x00, 0x00 });
            }
        }

        private void ResponderDados(byte comando, int tamanho)
        {
            var dados = new byte[tamanho];
            if (comando == 216)
                dados = Encoding.ASCII.GetBytes(("INNER SIMULADO " + numero).PadRight(tamanho));
            else
                Array.Copy(dadosArmazenados, dados, Math.Min(tamanho, dadosArmazenados.Length));
            Enviar(Quadro(comando, 0, dados));
        }

        /// <summary>
        /// ACK (06 06 00 CMD 00) ou NACK (15 15 00 CMD 00)
        /// </summary>
        private void Responder(byte tipo, byte comando)
        {
            Enviar(new byte[] { tipo, tipo, 0x00, comando, 0x00 });
        }
    }
}
