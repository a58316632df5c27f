/*
 * Returns the display name of an agent given its GUID.
 */
using Pridavex.SB.VSAInterop.Agent;


namespace SOLMEZA.WebLib.VSAInteropWrapper
{
    public interface IAgentName
    {
        string GetDisplayName(string agentGuid);
    }
}
