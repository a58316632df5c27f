/*
 * Builds sessions with freshly generated ids for the session and both participants, and registers
 * each one with the MessageExchange it was given. The agent overload then calls the notifier, if
 * there is one, and stores its return value as the session's token. Failures surface as
 * CreateSessionException.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using Valtania.Diagnostics;

namespace Valtania.MessageExchange
{
	internal class SessionFactory
	{
		public SessionFactory(MessageExchange messageExchange, IAgentNotifier agentNotifier)
		{
			MessageExchange = messageExchange;
			AgentNotifier = agentNotifier;
		}

		private MessageExchange MessageExchange { get; set; }

		private IAgentNotifier AgentNotifier { get; set; }

		public virtual Session Create(SessionKey sessionKey)
		{
			try
			{
				var organizer = new Participant(Guid.NewGuid());
				var peer = new Participant(Guid.NewGuid());
				var session = new Session(Guid.NewGuid(), sessionKey, organizer, peer);

				MessageExchange.AddSession(session);

				return session;
			}
			catch (Exception e)
			{
				throw new CreateSessionException(e);
			}
		}

        public virtual Session Create(SessionKey sessionKey, string agentGuid, NameValueCollection queryString)
		{
			Contract.Assert(!string.IsNullOrEmpty(agentGuid));

			try
			{
				// The session is registered before the notifier runs, and a CreateSessionException
				// from the inner Create is rethrown unchanged rather than wrapped twice.
				var session = Create(sessionKey);

				if(AgentNotifier != null)
				{
					session.AgentNotifierToken = AgentNotifier.OnSessionCreated(session.Id, session.Organizer.Id, session.Peer.Id, sessionKey.ToString(), agentGuid, queryString);
				}

				return session;
			}
			catch(CreateSessionException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new CreateSessionException(e);
			}
		}
	}
}
