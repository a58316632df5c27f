/*
 * Returns the next queued message for a mailbox after the same session and mailbox checks that
 * posting uses. An empty mailbox yields 204 with no body; otherwise the raw bytes are written out
 * with the content type they were posted with.
 */
using System.Web;
using Valtania.Diagnostics;

namespace Valtania.MessageExchange
{
	public class RetrieveMessageHandler: MessageExchangeHandler
	{
		protected override void DoProcessRequest(HttpContextBase context)
		{
			FailUnlessHttpMethodIs(context, new[] {"POST"});

			var sessionId = GetSessionId(context);
			var mailboxId = GetMailboxId(context);
			FailUnlessAuthenticated(context, sessionId);
			FailUnlessMailboxOfSession(sessionId, mailboxId);

			var message = MessageExchange.Instance.RetrieveMessage(mailboxId);

			if(message == null)
			{
				context.Response.StatusCode = 204;
				return;
			}

			context.Response.ContentType = message.ContentType;

			var messageData = message.Content.Data;
			Contract.Assert(messageData.LongLength < int.MaxValue, "The OutputStream can't handle this much data");

			context.Response.OutputStream.Write(messageData, 0, messageData.Length);
		}
	}
}
