/*
 * Agent procedure that preloads KLC files on one agent, named after the agent's display name, with
 * its content written by the base class's WriteRelay and WriteServices calls.
 */
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
	public class PreloadKLCServiceDLLsScript : LoadKLCServiceFilesBaseScript
	{
		public PreloadKLCServiceDLLsScript( string agentGuid )
		{
			var ag = new AgentName(agentGuid);
			Name = string.Format("Preload KLC Files on {0}", ag.DisplayNameWithDefault); /* NOLOC */
			WriteRelay(); //Base class callback
			WriteServices(); //Base class callback
		}
	}
}
