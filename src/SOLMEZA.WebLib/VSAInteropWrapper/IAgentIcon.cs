/*
 * Builds an icon string for an agent given its GUID.
 */
using Pridavex.SB.VSAInterop.Agent;
using SOLMEZA;
using SOLMEZA.WebLib;

namespace SOLMEZA.WebLib.VSAInteropWrapper
{
    public interface IAgentIcon
    {
        string BuildIcon(string agentGuid);
    }
}
