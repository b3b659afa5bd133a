namespace Brimeno.Inner.Comunicacao
{
    /// <summary>
    /// Configurações da comunicação com os Inners
    /// </summary>
    public class Configuracao
    {
        private int tryCount = 3000;
        private bool isGravarLog;

        /// <summary>
        /// Quantidade de ciclos (de 2 ms) que as chamadas bloqueadas aguardam a resposta do Inner
        /// </summary>
        public int TryCount
        {
            get { return tryCount; }
            set { tryCount = value; }
        }

        /// <summary>
        /// Indica se os pacotes enviados e recebidos são gravados no arquivo de log
        /// </summary>
        public bool IsGravarLog
        {
            get { return isGravarLog; }
            set { isGravarLog = value; }
        }
    }
}
