using System.Collections.Generic;
using Brimeno.Inner.Interface;

namespace Brimeno.Inner.Comunicacao
{
    /// <summary>
    /// Dados compartilhados por todas as conexões com os Inners
    /// </summary>
    public class Equipamento
    {
        /// <summary>
        /// These dictionaries and lists are static, so every InnerInterface and InnerClient shares
        /// them. The tests run one at a time and call FinishComm after each test for this reason. A
        /// connection that has not identified itself yet is logged under Constante.INNER_INVALIDO
        /// (-1).
        /// </summary>
        private static Dictionary<int, InnerClientConexao> inners;
        private static InnerInterface innerInterface;
        /// <summary>
        /// This holds the numbers of Inners whose socket failed. AguardandoDefinicao removes a
        /// number when that Inner identifies itself again.
        /// </summary>
        private static List<int> errosSocket;
        private static Configuracao configuracao;

        /// <summary>
        /// Conexões dos Inners, pelo número de cada Inner
        /// </summary>
        public static Dictionary<int, InnerClientConexao> getInstanceInners()
        {
            if (inners == null)
                inners = new Dictionary<int, InnerClientConexao>();

            return inners;
        }

        /// <summary>
        /// Interface que está escutando a porta e que dispara os eventos
        /// </summary>
        public static InnerInterface getInstanceInnerInterface()
        {
            if (innerInterface == null)
                innerInterface = new InnerInterface();

            return innerInterface;
        }

        /// <summary>
        /// Define a interface que está escutando a porta
        /// </summary>
        public static void setInstanceInnerInterface(InnerInterface interfaceAtual)
        {
            // The last interface passed here is the one that raises every event. InitComm calls
            // this only after the port is open.
            innerInterface = interfaceAtual;
        }

        /// <summary>
        /// Números dos Inners cujo socket falhou
        /// </summary>
        public static List<int> getInstanceErrosSocket()
        {
            if (errosSocket == null)
                errosSocket = new List<int>();

            return errosSocket;
        }

        /// <summary>
        /// Configurações da comunicação
        /// </summary>
        public static Configuracao getInstanceConfiguracao()
        {
            if (configuracao == null)
                configuracao = new Configuracao();

            return configuracao;
        }
    }
}
