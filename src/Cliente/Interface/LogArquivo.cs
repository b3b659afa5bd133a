using System;
using System.IO;

namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Grava o log dos pacotes em um arquivo texto (InnerLog.txt, na pasta da aplicação), uma linha por pacote
    /// </summary>
    public class LogArquivo : IObservarLog
    {
        private static readonly object travaArquivo = new object();

        public void Gravar(byte[] pacote, string tipo, int innerId, DateTime data)
        {
            try
            {
                string linha = data.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + innerId + " " + tipo + " " +
                               BitConverter.ToString(pacote).Replace("-", " ") + Environment.NewLine;
                lock (travaArquivo)
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InnerLog.txt"), linha);
                }
            }
            catch (Exception error)
            {
                Utils.GravarErros(error);
            }
        }
    }
}
