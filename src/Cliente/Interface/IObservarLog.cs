using System;

namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Observador que grava o log dos pacotes trocados com o Inner
    /// </summary>
    public interface IObservarLog
    {
        /// <summary>
        /// Grava um pacote no log
        /// </summary>
        /// <param name="pacote">Dados do pacote</param>
        /// <param name="tipo">Envio (E), recepção (R), falha (FS/FR) ou fim da conexão (FINACK)</param>
        /// <param name="innerId">Número do Inner</param>
        /// <param name="data">Horário do pacote</param>
        void Gravar(byte[] pacote, string tipo, int innerId, DateTime data);
    }
}
