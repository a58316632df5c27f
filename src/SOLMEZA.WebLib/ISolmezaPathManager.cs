/*
 * Abstracts where the profile JSON lives and where each agent's restore-set and delete-set JSON
 * files are located.
 */
using Pridavex.SB.VSAInterop.Agent;
using SOLMEZA.WebLib.Object;
using Newtonsoft.Json;
using Valtania;
using Valtania.DB;
using Pridavex.Utility.Globalization;
using Pridavex.Utility.Scheduler;
using SOLMEZA.WebLib.Scripts;
using Pridavex.SB.VSAInterop.Scheduler;
using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;

namespace SOLMEZA.WebLib
{
    public interface ISolmezaPathManager
    {
        string GetProfileJSONPath();

        string GetRestoreSetJSONPath(string agentGuid);
        
        string GetDeleteSetJSONPath(string agentGuid);
    }
}
