/*
 * Exception AgentPort raises when reading the listen port fails; the nested constructor keeps the
 * original cause.
 */
using System;

namespace Pridavex.SB.VSAInterop.Agent
{
	public class GetAgentPortFailed : ApplicationException
	{
		public GetAgentPortFailed () 
		{
		}

		public GetAgentPortFailed ( Exception nested ) 
			: base ( "Agent Pot Failed", nested )
		{
		}
	}
}
