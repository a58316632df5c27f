/*
 * Builds an agent procedure that copies a log cleaner executable into the agent's install
 * directory and starts it as System with "-n 14". The procedure does not wait for the executable
 * to finish.
 */
using System.Linq;

using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    public class CleanKLCLogsScript : Script
    {
        public CleanKLCLogsScript(string agentGuid)
        {
            string cmdLine = "-n 14";
            AgentName agentName = new AgentName(agentGuid);
            Name = string.Format("Clean old KLC Logs from {0}", agentName.DisplayNameWithDefault);
            // The two actions below reach the install directory through the #agentinstallDir#
            // token, which matches the name defined here, so this action has to come first.
            AddAction(new DefineAgentInstallDirectoryPath("agentinstallDir"));
            AddAction(new WriteFile(@"VSAHiddenFiles\KLC\LogFileCleaner.exe", @"#agentinstallDir#\LogFileCleaner.exe"));
            AddAction(new ExecuteFile(@"#agentinstallDir#\LogFileCleaner.exe", cmdLine, RunAs.System, Continue.WithoutWaiting));
        }
    }
}
