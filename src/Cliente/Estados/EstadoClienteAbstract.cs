using Brimeno.Inner.Comunicacao;
using Brimeno.Inner.TiposResposta;

namespace Brimeno.Inner.Estados
{
    /// <summary>
    /// Classe abstrata para tratamento dos tipos através do Pattern State
    /// </summary>
    public abstract class EstadoClienteAbstract
    {
        /// <summary>
        /// Processa o pacote
        /// </summary>
        /// <param name="pacote">Pacote recebido</param>
        /// <param name="innerCliente">conexão corrente</param>
        /// <param name="tipoResposta">tipo de resposta do processamento</param>
        /// <returns>True se o pacote foi processado corretamente</returns>
        public abstract bool ProcessarPacote(byte[] pacote, ref InnerClient innerCliente, TipoRespostaAbstract tipoResposta);

        /// <summary>
        /// Verifica alguns tipos de pacotes que não precisam do retorno do COR
        /// </summary>
        /// <param name="pacote">Pacote passado</param>
        /// <param name="innerCliente">Estado que o inner se encontra</param>
        /// <returns>true se alguma verificação for verdadeira</returns>
        public abstract bool VerificaBilhete(byte[] pacote, InnerClient innerCliente);
    }
}
