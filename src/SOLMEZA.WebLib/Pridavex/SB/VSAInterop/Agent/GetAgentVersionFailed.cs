/*
 * Exception AgentVersion raises when the version lookup fails, carrying the agent GUID in its
 * message and the original error as its inner exception.
 */
using System;

namespace Pridavex.SB.VSAInterop.Agent
{
	public class GetAgentVersionFailed : ApplicationException
	{
		public GetAgentVersionFailed ( string agentGuid ) 
			: base ( "AgentGUID = '" + agentGuid + "'" )
		{
		}

		public GetAgentVersionFailed ( string agentGuid, Exception nested ) 
			: base ( "AgentGUID = '" + agentGuid + "'", nested)
		{
		}
	}
}
