using System;
using System.IO;

namespace Brimeno.Inner
{
    /// <summary>
    /// Rotinas auxiliares da comunicação
    /// </summary>
    public class Utils
    {
        private static readonly object travaArquivo = new object();

        /// <summary>
        /// Grava o erro no arquivo de erros (InnerErros.txt, na pasta da aplicação)
        /// </summary>
        /// <param name="erro">Exceção capturada</param>
        public static void GravarErros(Exception erro)
        {
            try
            {
                lock (travaArquivo)
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InnerErros.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + erro + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Garante um pacote válido: nulo se torna um pacote vazio
        /// </summary>
        /// <param name="pacote">Pacote a verificar</param>
        /// <returns>O próprio pacote, ou um pacote vazio</returns>
        public static byte[] VerificaPacote(byte[] pacote)
        {
            return pacote ?? new byte[0];
        }
    }
}
