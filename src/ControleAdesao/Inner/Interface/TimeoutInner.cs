namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Entidade que registra o numero de tentativas de envio não sucedidas e
    /// o número do INNER.
    /// </summary>
   public class TimeoutInner : Evento
   {
       private byte comando;

       public byte Comando
       {
           get { return comando; }
           set { comando = value; }
       }

       /// <summary>
       /// Only the inner and the command are set; Pacote keeps its default.
       /// </summary>
       public TimeoutInner(int numeroInner, byte comando)
       {
           this.NumeroInner = numeroInner;
           this.Comando = comando;
       }
    }
}
