using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Web;

using Newtonsoft.Json;
using Pridavex.SB.VSAInterop.Admin;

using Valtania;
using Valtania.Diagnostics;
using Valtania.Encode;
using Valtania.Net;

namespace Valtania.MessageExchange
{
	/// <summary>
	/// Base for the message exchange HTTP handlers. It maps the exceptions thrown by the checks
	/// below to JSON error reports with an HTTP status.
	/// </summary>
	public abstract class MessageExchangeHandler : JsonErrorReportingHandler
	{

		public MessageExchangeHandler()
		{
			ErrorReporters.Add<ReadRequestBodyFailedException>(
										delegate(System.Exception e)
										{
											return new JsonErrorReport() {
												StatusCode = 400,
												Message = "Operation failed due to invalid input: bad request body; " + e.Message
											};
										}
									);
			// InvalidSessionKeyException messages start with "invalid: ", so a key "abc" reads
			// "Session key was invalid: abc".
			ErrorReporters.Add<InvalidSessionKeyException>(
				delegate(System.Exception e)
				{
					return new JsonErrorReport() {
						StatusCode = 400,
						Message = "Operation failed due to invalid input: Session key was " + e.Message
					};
				}
			);
			ErrorReporters.Add<ProcessRequestException>(
				delegate(System.Exception e)
				{
					return new JsonErrorReport() {
						StatusCode = 400,
						Message = "Operation failed due to invalid input: " + e.Message
					};
				}
			);
			// These three authentication failures give the same 403 text and drop the exception
			// message, so a caller can't tell which check failed.
			ErrorReporters.Add<ParticipantDoesNotExistException>(
				delegate(System.Exception e)
				{
					JsonErrorReport result = new JsonErrorReport() {
						StatusCode = 403,
						Message = "Operation failed due to invalid authentication"
					};
					return result;
				}
			);
			
			ErrorReporters.Add<AuthenticateSessionException>(
				delegate(System.Exception e)
				{
					JsonErrorReport result = new JsonErrorReport() {
						StatusCode = 403,
						Message = "Operation failed due to invalid authentication"
					};
					return result;
				}
			);
			ErrorReporters.Add<SessionDoesNotExistException>(
				delegate(System.Exception e)
				{
					JsonErrorReport result = new JsonErrorReport() {
						StatusCode = 403,
						Message = "Operation failed due to invalid authentication"
					};
					return result;
				}
			);
			// Registered without a type argument. It reports 500 and passes the exception message
			// to the client.
			ErrorReporters.Add(
				delegate(System.Exception e)
				{
					return new JsonErrorReport() {
						StatusCode = 500,
						Message = "Operation failed due to a server error: " + e.Message
					};
				}
			);
		}

		/// <summary>
		/// If the content type is none of the specified types, throw an exception.
		/// </summary>
		protected void FailUnlessContentTypeContains(HttpContextBase context, params string[] validTypes)
		{
			// The match is by substring and is case-sensitive, so "application/json;
			// charset=utf-8" passes for "application/json". An empty validTypes list always
			// throws.
			string actualType = context.Request.ContentType;
			int match = Array.FindIndex(validTypes, delegate(String type) { return actualType.Contains(type); });
			if (match == -1)
			{
				throw new ProcessRequestException(
					String.Format("Unexpected ContentType: '{0}'", actualType)
				);
			}
		}

		/// <summary>
		/// If the HTTP method is none of the specified methods, throw an exception.
		/// </summary>
		protected void FailUnlessHttpMethodIs(HttpContextBase context, params string[] validMethods)
		{
			string actualMethod = context.Request.HttpMethod;
			// This is an exact, case-sensitive match, so "post" does not pass for "POST".
			int match = Array.FindIndex(validMethods, delegate(String method) { return method == actualMethod; });
			if (match == -1)
			{
				throw new ProcessRequestException(
					String.Format("Unexpected HttpMethod: '{0}'", actualMethod)
				);
			}
		}

		/// <summary>
		/// If the session is not authenticated, throw an exception.
		/// </summary>
		protected void FailUnlessAuthenticated(HttpContextBase context, Guid sessionId)
		{
			// IsAuthenticated throws AuthenticateSessionException itself on errors, so a false
			// result and a failure both end as the same 403.
			if (!IsAuthenticated(sessionId, context))
			{
				throw new AuthenticateSessionException(sessionId, null);
			}
		}

		/// <summary>
		/// If the mailbox is not one of the session's, throw an exception.
		/// </summary>
		protected void FailUnlessMailboxOfSession(Guid sessionId, Guid mailboxId)
		{
			// A mailbox from another session is refused with 403, even when the session signature
			// is good.
			if (!MessageExchange.Instance.IsParticipantOf(sessionId, mailboxId))
			{
				throw new ParticipantDoesNotExistException(mailboxId);
			}
		}

		/// <summary>
		/// Read the HttpContext.Request.InputStream and provide it as a byte array. Catch any exceptions
		/// and throw them wrapped in a ReadRequestBodyFailedException.
		/// </summary>
		protected static byte[] ReadRequestBody(HttpContextBase context)
		{
			Contract.Assert(
				context.Request.ContentLength != 0,
				"Cannot read an empty content body"
			);

			// Everything inside is wrapped, including the ProcessRequestException for a zero
			// length. An empty body is therefore reported as "bad request body", not through the
			// ProcessRequestException reporter.
			try
			{
				Stream stream = context.Request.InputStream;
				// The stream's own length is read, not only the declared header value.
				long contentLength = stream.Length;

				// Make sure the content length was what we expected it to be.
				Contract.Assert(contentLength == context.Request.ContentLength);
				if (contentLength == 0)
				{
					throw new ProcessRequestException(
						"Unexpected ContentLength == 0"
					);
				}

				// Read the body of the message. Note that this has the potential to throw an
				// OutOfMemoryException if the Content-Length is ridiculously large.
				byte[] body = new byte[contentLength];
				int bytesRead = stream.Read( body, 0, (int)contentLength);

				Contract.Assert(bytesRead == contentLength);
				return body;
			}
			catch (Exception e)
			{
				throw new ReadRequestBodyFailedException(context.Request.ContentLength, e);
			}
		}

		/// <summary>
		/// Read the content of the request as a string and deserialized it into the specified object type.
		/// </summary>
		protected static T GetRequestBodyJson<T>(HttpContextBase context)
		{
			byte[] bodyBytes = ReadRequestBody(context);
			// The body is always decoded as UTF-8, whatever charset the Content-Type names. A body
			// of JSON null gives default(T) rather than an exception.
			string contentString = Encoding.UTF8.GetString(bodyBytes);
			T content = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(contentString);
			return content;
		}

		/// <summary>
		/// Either parse the named parameter and return a Guid or throw an exception.
		/// </summary>
		protected Guid GetGuidFromRequest(HttpContextBase context, string name)
		{
			// A missing or empty value and a malformed Guid both become ProcessRequestException,
			// which is reported as 400.
			string idString = context.Request[name];
			if (String.IsNullOrEmpty(idString))
			{
				throw new ProcessRequestException(name + " is missing");
			}
			try
			{
				return new Guid(idString);
			}
			catch (FormatException e)
			{
				throw new ProcessRequestException(name + " is invalid", e);
			}
		}

		/// <summary>
		/// Either parse the "session_id" parameter and return a Guid or throw an exception.
		/// </summary>
		protected Guid GetSessionId(HttpContextBase context)
		{
			return GetGuidFromRequest(context, "session_id");
		}

		/// <summary>
		/// Either parse the "mailbox_id" parameter and return a Guid or throw an exception.
		/// </summary>
		protected Guid GetMailboxId(HttpContextBase context)
		{
			return GetGuidFromRequest(context, "mailbox_id");
		}

		/// <summary>
		/// Parse the "utc" and "auth" parameters and use them to authenticate the user. If
		/// anything goes wrong, an AuthenticateSessionException will be thrown. Return true
		/// only if the authentication checks out.
		/// </summary>
		protected static bool IsAuthenticated(Guid sessionId, HttpContextBase context)
		{
			// Any exception here, from a missing or unparsable parameter or an unknown session,
			// becomes AuthenticateSessionException. False is returned only for a wrong signature
			// or a stale time.
			try
			{
				// See if this is a Pridavex VSA instance that offers us the ability to bypass authentication because
				// the current admin is the master admin, or an admin with Agent.AdminAgentTemporaryAccess
				// rights that started the current agent temporary access session.
				int milliSecondUntilSessionExpires = Pridavex.SB.VSAInterop.Admin.VSASession.GetMilliSecondUntilSessionExpires();
				// This check runs first. While the VSA admin session has time left, the signature
				// and time checks are skipped entirely.
				if (milliSecondUntilSessionExpires > 0) {
					// If we're here we are authenticated. No need to test any more.
					return true;
				}   
				
				// Extract the authentication strings from the HTTP request.
				string providedAuth = context.Request["auth"];
				// The "utc" parameter arrives hex-encoded. It is decoded with the system default
				// code page and then parsed with the current culture.
				string providedUtcString = Encoding.Default.GetString(HexCodec.HexDecode(context.Request["utc"]));

				DateTime utc = DateTime.Parse(providedUtcString);
				SessionKey sessionKey = MessageExchange.Instance.GetSessionKey(sessionId);
				var auth = new Authentication(sessionKey);
				
				// Compute the correct authentication string.
				string expectedAuth = auth.ComputeSignature(sessionId, utc);

				// Check whether the provided auth string matches the computed one and its time is
				// no further from now than a session may go untouched. Return true when it does,
				// false otherwise.
				return providedAuth == expectedAuth && Math.Abs((DateTime.Now - utc).TotalSeconds) <= MessageExchange.Instance.MaxAgeSinceLastTouchTimeSecs;
			}
			catch (Exception e)
			{
				throw new AuthenticateSessionException(sessionId, e);
			}
		}

		/// <summary>
		/// Override of HttpHandler.Reusable. Do not allow this handler to be re-used.
		/// </summary>
		/// <value> Always returns false.</value>
		public override bool IsReusable
		{
			// Returning false means instances are not pooled, so each request runs the constructor
			// and builds its own reporter list.
			get
			{
				return false;
			}
		}
	}

	public class IntrospectionHandler : MessageExchangeHandler
	{
		public IntrospectionHandler() : base()
		{
			// Index 0 puts this ahead of the 403 reporter the base constructor has already added.
			// Here the failure is reported as 401 with a StatusDescription and no Message.
			ErrorReporters.Insert<AuthenticateSessionException>(
				0,
				delegate(System.Exception e)
				{
					JsonErrorReport result = new JsonErrorReport()
					{
						StatusCode = 401,
						StatusDescription = "You must be a master admin to access this page."
					};
					return result;
				}
			);
		}

		/// <summary>
		/// Process an HTTP request from a client. Write the proper response to the HttpResponse being
		/// passed in.
		/// </summary>
		protected override void DoProcessRequest(HttpContextBase context)
		{
			// Access depends on the logged-in VSA admin being a master admin, not on a session
			// signature. No HTTP method is required.
			FailUnlessAuthenticatedAsMasterAdmin(context);
			MessageExchange exchange = MessageExchange.Instance;

			context.Response.Write("<h3>Sessions by Session ID</h3>");
			context.Response.Write("<ul>");
			foreach (KeyValuePair<Guid, Session> entry in exchange.SessionsBySessionId)
			{
				Session s = entry.Value;
				context.Response.Write("<li>");
				context.Response.Write("<h4>" + s.Id.ToString() + " [key " + entry.Key + "]</h4>");
				context.Response.Write(InspectParticipant("Organizer", s.Organizer));
				context.Response.Write(InspectParticipant("Peer", s.Peer));
				context.Response.Write("</li>");
			}
			if (exchange.SessionsBySessionId.Count == 0) {
				context.Response.Write("<li>No sessions active.</li>");
			}
			context.Response.Write("</ul>");
		}
		
		private void FailUnlessAuthenticatedAsMasterAdmin(HttpContextBase context) {
			AdminInfo info = AdminInfo.GetLoggedInAdminInfo();
			
			if (info.AdminType != AdminInfo.AccountType.MasterAdmin) {
				// No session is involved here, so Guid.Empty is passed.
				throw new AuthenticateSessionException(Guid.Empty, null);
			}
		}
		
		private static string InspectParticipant(string name, Participant p)
		{
			StringBuilder output = new StringBuilder();
			output.AppendFormat("<p>{0}: {1}</p>", name, p.Id);
			if (p.MessageQueue.Count > 0) {
				output.AppendFormat("<p>{0} messages waiting</p>", p.MessageQueue.Count);
				output.AppendFormat("<ul>");
				foreach (Message m in p.MessageQueue) {
					// The content type comes from the poster's request header, so it is
					// HTML-encoded. Only message sizes are listed, never their bodies.
					output.AppendFormat("<li>{0} [{1} bytes]</li>", HttpUtility.HtmlEncode(m.ContentType), m.Content.Data.Length);
				}
				output.AppendFormat("</ul>");
			} else {
				output.AppendFormat("<ul><li>No messages waiting</li></ul>");
			}
			return output.ToString();
		}
	}

	public class DeleteSessionHandler : MessageExchangeHandler
	{
		/// <summary>
		/// Process an HTTP request from a client. Write the proper response to the HttpResponse being
		/// passed in.
		/// </summary>
		protected override void DoProcessRequest(HttpContextBase context)
		{
			// The signature is checked before the session is destroyed.
			FailUnlessHttpMethodIs(context, "POST");

			Guid sessionId = GetSessionId(context);
			FailUnlessAuthenticated(context, sessionId);

			MessageExchange.Instance.DestroySession(sessionId);
		}
	}
}
