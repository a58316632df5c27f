/*
 * Builds an AgentOsInfo from separate OS info and type strings.
 */
using Pridavex.SB.VSAInterop.Agent;


namespace SOLMEZA.WebLib.VSAInteropWrapper
{
    public interface IAgentOsInfo
    {
        AgentOsInfo BuildFromInfoAndType(string osInfo, string osType);
    }
}
