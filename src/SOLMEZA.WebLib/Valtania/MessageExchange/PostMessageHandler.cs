/*
 * Accepts one message for a mailbox. After method, content-type and size checks, it confirms the
 * caller is authenticated for the session and that the mailbox belongs to it. It then either
 * refreshes the session's timestamps for a keep-alive or queues the body as a Message tagged with
 * its content type.
 */
using System;
using System.Web;
using Valtania.Diagnostics;

namespace Valtania.MessageExchange
{
	public class PostMessageHandler: MessageExchangeHandler
	{
		protected override void DoProcessRequest(HttpContextBase context)
		{
			FailUnlessHttpMethodIs(context, new[] {"POST"});
			FailUnlessContentTypeContains(context, new[] {"application/json", "application/xml"});

			if(context.Request.ContentLength > MessageExchange.Instance.MaxMessageSizeBytes)
			{
				throw new ProcessRequestException(string.Format("Unexpected ContentLength: {0} > Maximum: {1}", context.Request.ContentLength, MessageExchange.Instance.MaxMessageSizeBytes));
			}

			var sessionId = GetSessionId(context);
			var mailboxId = GetMailboxId(context);

			FailUnlessAuthenticated(context, sessionId);
			FailUnlessMailboxOfSession(sessionId, mailboxId);

			if(IsKeepAlive(context.Request.ContentType))
			{
				Contract.Assert(context.Request.ContentLength == 0);
				MessageExchange.Instance.PokeSession(sessionId, mailboxId);
				return;
			}

			var content = ReadRequestBody(context);
			var buffer = new Buffer(content);
			var message = new Message(buffer, context.Request.ContentType);
			MessageExchange.Instance.PostMessage(mailboxId, message);
		}

		private bool IsKeepAlive(string contentType)
		{
			// This is an exact string match, so any other spacing or casing of the keep-alive
			// content type is treated as an ordinary message.
			return contentType == "application/json; messageid=\"KeepAlive\"";
		}
	}
}
