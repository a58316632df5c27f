/*
 * Returns the user profile path of an agent by GUID.
 */
using Pridavex.SB.VSAInterop.Agent;


namespace SOLMEZA.WebLib.VSAInteropWrapper
{
    public interface IAgentPath
    {
        string GetUserProfilePath(string agentGuid);
    }
}
