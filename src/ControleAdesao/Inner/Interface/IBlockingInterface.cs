using System.Runtime.InteropServices;

namespace Brimeno.Inner.Interface
{
    /// <summary>
    /// Interface COM das chamadas bloqueadas de envio e recebimento de dados com os INNERs.
    /// </summary>
    [ComVisible(true)]
    public interface IBlockingInterface
    {
        bool InitComm(int porta);

        bool InitComm();

        bool FinishComm();

        bool SendData(int numeroInner, byte comando, ref byte[] pacote, byte numeroPacote);

        bool SendData(int numeroInner, byte comando, ref byte[] pacote);

        bool SendResponse(int numeroInner, byte resposta);

        bool ReceiveData(int numeroInner, byte comando, ref byte[] pacote, int tamanhoResposta);

        bool ReceiveDataNoResponse(int numeroInner, byte comando, ref byte[] pacote, int tamanhoResposta);
    }
}
