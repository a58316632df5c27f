using System;
using System.Collections.Specialized;
using System.Web;

namespace Valtania.MessageExchange
{
	/// <summary>
	/// Whatever OnSessionCreated returns is stored as the session's AgentNotifierToken.
	/// </summary>
	public interface IAgentNotifier
	{
		/// <summary>
		/// This is called whenever a new session is setup for an agent. You can use this to
		///  fire-up an agent since we don't want it to be doing any polling.
		/// </summary>
        object OnSessionCreated(Guid sessionId, Guid organizerMailboxId, Guid agentMailboxId, string sessionKey, string agentGuid, NameValueCollection queryStringCollection);
	}
}
