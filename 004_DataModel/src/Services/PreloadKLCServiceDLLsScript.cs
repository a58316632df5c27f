using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Command;
using Pridavex.SB.VSAInterop.AgentProcedure.Command.ConfigureAgent;
using Pridavex.SB.VSAInterop.AgentProcedure.Command.File;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.KServer.Schema.CustomSets;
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
