namespace Brimeno.Inner.Constantes
{
    /// <summary>
    /// Constantes utilizadas na comunicação com os Inners
    /// </summary>
    public class Constante
    {
        /// <summary>
        /// Número de um inner ainda não identificado (chave da conexão que aguarda identificação)
        /// </summary>
        public const int INNER_INVALIDO = -1;
    }
}
