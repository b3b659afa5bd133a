using System;
using System.Linq;
using System.Text;

namespace Brimeno.Inner
{
    /// <summary>
    /// Classe responsável por tratar cada bloco a ser recebido 
    /// pelo INBRID e pelo INCKER específico. Além é claro de preparar os
    /// pacotes a serem transmitidos.
    /// </summary>
    public class TratadorDeDados
    {
        private Interface.Collection bufferSaida = new Interface.Collection();

        public Interface.Collection BufferSaida
        {
            get { return bufferSaida; }
            set { bufferSaida = value; }
        }

        /// <summary>
        /// Metodo que monta o pacote a ser enviado para o INNER.
        /// </summary>
        /// <param name="comando">Comando a ser enviado.</param>
        /// <param name="pacote">Pacote a ser enviado.</param>
        public void PreparandoDadosTransmissao(byte comando, byte[] pacote)
        {
            try
            {
                // A null package adds nothing to the buffer.
                if (pacote != null)
                {
                    
                    // Up to 500 bytes go in one frame with the simple 3-byte header; anything
                    // larger is split into blocks of at most 500 bytes.
                    if (pacote.Length <= 500)
                    {
                        MontarPacoteCabecalhoSimples(comando, pacote);
                    }
                    else
                    {
                        //  Monta os pedaços que serão transmitidos
                        MontaPacoteCabecalhoComposto(comando, pacote, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.GravarErros(ex);  // Aqui a classe está gravando os logs que acontecerem durante tentativas de envios de dados ao inner 
                // Cleared so a partly built set of frames is never left for sending.
                bufferSaida.Limpar();
            }
        }

        /// <summary>
        /// Metodo que monta o pacote de recepção a ser enviado ao INNER.
        /// </summary>
        /// <param name="comando">Comando a ser requerido pelo INNER.</param>
        /// <param name="tamanhoResposta">Tamanho de resposta a ser dado pelo INNER.</param>
        public void PreparandoDadosRecepcao(byte comando, long tamanhoResposta)
        {
            // Five-byte request frame: length 5, command, then the expected response size, high
            // byte first; e.g. 300 gives 0, 5, command, 1, 44.
            byte[] pacote = new byte[5];

            try
            {
                Array.Copy(MontarTamanhoPacoteDoisBytes(5), pacote, 2);
                pacote[2] = comando;
                Array.Copy(MontarTamanhoPacoteDoisBytes(tamanhoResposta), 0, pacote, 3, 2);
                bufferSaida.Adicionar(pacote);
            }
            catch (Exception ex)
            {
                Utils.GravarErros(ex);  // Aqui a classe está gravando os logs que acontecerem durante tentativas de envios de dados ao inner 
            }
            finally
            {
                pacote = null;
            }
        }

        /// <summary>
        /// Metodo que monta o pacote a ser enviado para o INNER.
        /// </summary>
        /// <param name="comando">Comando a ser enviado.</param>
        /// <param name="pacote">Pacote a ser enviado.</param>
        /// <param name="numeroPacote">Número do pacote a ser transmitido.</param>
        public void PreparandoDadosTransmissao(byte comando, byte[] pacote, byte numeroPacote)
        {
            try
            {
                if (pacote.Length <= 500)
                {
                    MontarPacoteCabecalhoSimples(comando, pacote);
                }
                else
                {
                    //  Monta os pedaços que serão transmitidos
                    MontaPacoteCabecalhoComposto(comando, pacote, numeroPacote);
                }
            }
            catch (Exception ex)
            {
                bufferSaida.Limpar();
                // Only the message reaches the caller; the buffer has already been cleared.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Metodo que monta o Buffer de pacote a ser enviado com um cabeçalho composto.
        /// </summary>
        /// <param name="comando">Comando que fará a transmissão.</param>
        /// <param name="pacote">Pacote com os dados a serem enviados.</param>
        /// <param name="numeroPacote">Número do pacote a ser transferido nesse processo.</param>
        private void MontaPacoteCabecalhoComposto(byte comando, byte[] pacote, byte numeroPacote)
        {
            // Each frame is a 9-byte header plus up to 500 data bytes; e.g. 1200 bytes give frames
            // of 509, 509 and 209 bytes at offsets 0, 500 and 1000.
            long numeroBytesEnviados = 0, tamanhoPacote = pacote.Length, posicaoPacote = 0;

            // Vai enquanto ainda temos com o que enviar.
            do
            {
                // Calcula se enviaremos o tamanhio máximo ou quanto falta para terminar o envio.
                numeroBytesEnviados = (pacote.Length - posicaoPacote > 500 ? 500 : tamanhoPacote - posicaoPacote);

                // Cria o pacote a ser enviado.
                byte[] pacoteEnviado;
                int tamanhoPacoteCalculado = 9 + (int)numeroBytesEnviados;

                pacoteEnviado = new byte[tamanhoPacoteCalculado];

                byte[] tamanhoPacoteDoisBytes = MontarTamanhoPacoteDoisBytes(tamanhoPacoteCalculado);

                //  Tamanho Pacote
                Array.Copy(tamanhoPacoteDoisBytes, pacoteEnviado, tamanhoPacoteDoisBytes.Length);

                //  Bytes Config
                pacoteEnviado[2] = 0x00;

                //  Numero do Pacote de Transmissão
                pacoteEnviado[3] = (byte)(numeroPacote + 1);

                // Every frame of one call carries numeroPacote + 1, which wraps to 0 for 255.
                // Command 136 encodes the offset with the other helper and leaves the total-size
                // bytes at zero.
                if (comando == 136)
                {
                    byte[] tamanhoPosicaoPacote = MontarTamanhoPacoteDoisBytes136((ushort)posicaoPacote);
                    Array.Copy(tamanhoPosicaoPacote, 0, pacoteEnviado, 4, tamanhoPosicaoPacote.Length);

                    pacoteEnviado[6] = 0x00;
                    pacoteEnviado[7] = 0x00;
                }
                else
                {
                    // Tamanho Deslocamento Pacote
                    tamanhoPacoteDoisBytes = MontarTamanhoPacoteDoisBytes(posicaoPacote);
                    Array.Copy(tamanhoPacoteDoisBytes, 0, pacoteEnviado, 4, tamanhoPacoteDoisBytes.Length);

                    // Tamanho Total Pacote
                    tamanhoPacoteDoisBytes = MontarTamanhoPacoteDoisBytes(tamanhoPacote);
                    Array.Copy(tamanhoPacoteDoisBytes, 0, pacoteEnviado, 6, tamanhoPacoteDoisBytes.Length);
                }

                //  Comando
                pacoteEnviado[8] = comando;
                
                // Data bytes start right after the command, at index 9.
                Array.Copy(pacote, posicaoPacote, pacoteEnviado, 9, numeroBytesEnviados);

                posicaoPacote += numeroBytesEnviados;
                bufferSaida.Adicionar(pacoteEnviado);

            } while (tamanhoPacote > posicaoPacote);
        }

        /// <summary>
        /// Metodo que monta o Buffer de pacote a ser enviado com um cabeçalho simples.
        /// </summary>
        /// <param name="comando">Comando que fará a transmissão.</param>
        /// <param name="pacote">Pacote com os dados a serem enviados.</param>
        private void MontarPacoteCabecalhoSimples(byte comando, byte[] pacote)
        {
            // The length counts the 3-byte header (length high, length low, command); an empty
            // package yields a 3-byte frame.
            int tamanhoPacoteCalculado = 3 + pacote.Length;

            byte[] pacoteEnviado;
            pacoteEnviado = new byte[tamanhoPacoteCalculado];

            byte[] tamanhoPacoteDoisBytes = MontarTamanhoPacoteDoisBytes(tamanhoPacoteCalculado);
            Array.Copy(tamanhoPacoteDoisBytes, pacoteEnviado, tamanhoPacoteDoisBytes.Length);

            pacoteEnviado[2] = comando;

            if (pacote.Length > 0)
            {
                Array.Copy(pacote, 0, pacoteEnviado, 3, tamanhoPacoteCalculado - 3);
            }
            bufferSaida.Adicionar(pacoteEnviado);
        }

        /// <summary>
        /// Metodo que converte um long para um array de dois bytes.
        /// </summary>
        private byte[] MontarTamanhoPacoteDoisBytes(long tamanho)
        {

            byte[] tamanhoPacote = new byte[2];

            try
            {
                // High byte first; e.g. 300 gives 1 and 44.
                tamanhoPacote[1] = (byte)(tamanho & 0x00FF);
                tamanho = (tamanho & 0xFF00) / 255;
                tamanhoPacote[0] = (tamanho >= 0) ? (byte)tamanho : (byte)(tamanho + 256);

                return tamanhoPacote;
            }
            finally
            {
                // Clearing the local in finally does not affect the array already returned.
                tamanhoPacote = null;
            }
        }

        private byte[] MontarTamanhoPacoteDoisBytes136(ushort tamanho)
        {

            byte[] tamanhoPacote = new byte[2];

            try
            {
                // BitConverter follows the machine's byte order; after the reverse, a
                // little-endian machine yields the high byte first, e.g. 500 gives 1 and 244.
                tamanhoPacote = BitConverter.GetBytes(tamanho);
                Array.Reverse(tamanhoPacote);

                return tamanhoPacote;
            }
            finally
            {
                tamanhoPacote = null;
            }
        }
    }
}
