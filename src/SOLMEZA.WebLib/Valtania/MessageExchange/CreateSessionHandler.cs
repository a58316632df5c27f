/*
 * Handles a JSON POST that opens a messaging session. The body is deserialized into a
 * CreateSessionRequest, and its hex session key is decoded and length-checked. A SessionFactory
 * then builds the session and registers it with the shared MessageExchange. The factory's notifier
 * comes from the AgentNotifier override when a subclass supplies one, otherwise from a type name
 * sent in the request. The new session's id, both mailbox ids and any notifier token are written
 * back as JSON.
 */
using System;
using System.Web;
using Valtania.Encode;
using Newtonsoft.Json;

namespace Valtania.MessageExchange
{
	public class CreateSessionHandler : MessageExchangeHandler
	{
		private Session CreateSession(CreateSessionRequest createSessionRequest, SessionKey sessionKey)
		{
			var sessionFactory = new SessionFactory(MessageExchange.Instance, GetAgentNotifier(createSessionRequest));

			Session session;
			// Without an agent_guid the plain factory overload is used, which never calls the
			// notifier, but GetAgentNotifier has already run and can still throw for a bad
			// agent_notifier value.
			if(string.IsNullOrEmpty(createSessionRequest.AgentGuid))
			{
				session = sessionFactory.Create(sessionKey);
			}
			else
			{
				session = sessionFactory.Create(sessionKey, createSessionRequest.AgentGuid, createSessionRequest.QueryStringCollection);
			}

			return session;
		}

		private IAgentNotifier GetAgentNotifier(CreateSessionRequest createSessionRequest)
		{
			// The request's type name is used only when AgentNotifier yields null. Type.GetType
			// returns null for an unknown name, which fails the IsAssignableFrom check and ends up
			// as InvalidNotifierException.
			if(this.AgentNotifier == null && !string.IsNullOrEmpty(createSessionRequest.AgentNotifier))
			{
				try
				{
					var notifierType = Type.GetType(createSessionRequest.AgentNotifier);
					if(!typeof(IAgentNotifier).IsAssignableFrom(notifierType))
					{
						throw new InvalidCastException(string.Format("{0} is not an agent notifier", createSessionRequest.AgentNotifier));
					}
					return (IAgentNotifier) Activator.CreateInstance(notifierType);
				}
				catch (Exception e)
				{
					throw new InvalidNotifierException(string.Format("The notifier could not be instantiated {0}", createSessionRequest.AgentNotifier), e);
				}
			}
			else
			{
				return this.AgentNotifier;
			}
		}

		protected virtual IAgentNotifier AgentNotifier
		{
			get { return null; }
		}

		protected override void DoProcessRequest(HttpContextBase context)
		{
			FailUnlessContentTypeContains(context, new[] { "application/json" });
			FailUnlessHttpMethodIs(context, new[] { "POST" });

			var createSessionRequest = GetRequestBodyJson<CreateSessionRequest>(context);

			// Enrich the createSessionRequest with the query string collection
			createSessionRequest.QueryStringCollection = context.Request.QueryString;

			var sessionKey = new SessionKey(createSessionRequest.SessionKey);

			// The decoded key must be exactly 32 bytes long; any other length rejects the request
			// before a session is created.
			if(sessionKey.Key.Length != 32)
			{
				throw new ProcessRequestException(string.Format("Session key length was {0}", sessionKey.Key.Length));
			}

			var session = CreateSession(createSessionRequest, sessionKey);

			var createSessionResponse = new CreateSessionResponse
				{
					SessionId = session.Id.ToString("D"),
					OrganizerId = session.Organizer.Id.ToString("D"),
					PeerId = session.Peer.Id.ToString("D"),
					AgentNotifierToken = session.AgentNotifierToken
				};

			context.Response.ContentType = "application/json";
			context.Response.StatusCode = 200;
			context.Response.Write(JsonConvert.SerializeObject(createSessionResponse));
		}
	}
}
