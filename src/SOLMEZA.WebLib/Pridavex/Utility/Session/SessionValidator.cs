using System.Collections.Generic;
using System.Web;
using Pridavex.SB.VSAInterop.Admin;
using Valtania.DB.SQL;

namespace Pridavex.Utility.Session
{
	/// <summary>
	/// Checks the VSA session (appSession) of a page request and keeps it alive.
	/// </summary>
	public static class SessionValidator
	{
		/// <summary>
		/// A client application signed in through the API: its apiLogonGuid ends with the session id, which
		/// becomes the sessionId cookie for the requests that follow.
		/// </summary>
		public static void ActivateSessionFromAPI(string apiLogonGuid)
		{
			// The last 8 characters are taken as the session id. A 40-character guid gives
			// characters 32 to 39, and one of 8 or fewer sets no cookie.
			if (apiLogonGuid.Length > 8)
			{
				HttpContext.Current.Response.Cookies.Add(new HttpCookie("sessionId", apiLogonGuid.Substring(apiLogonGuid.Length - 8)));
			}
		}

		/// <summary>
		/// Ends the request with 401 unless its session exists and has not expired.
		/// The given Session-state keys (if any) are dropped so the page reloads them.
		/// </summary>
		public static void ValidateHttpRequest(IEnumerable<string> invalidateKeys)
		{
			HttpContext context = HttpContext.Current;
			// The keys are removed before the session check, so a rejected request loses them too.
			// Session is null for handlers without session state.
			if (invalidateKeys != null && context.Session != null)
			{
				foreach (string key in invalidateKeys)
				{
					context.Session.Remove(key);
				}
			}
			// A session id of 0 means the request has no session.
			if (VSASession.GetSessionId() == 0 || VSASession.GetMilliSecondUntilSessionExpires() <= 0)
			{
				context.Response.StatusCode = 401;
				// Response.End stops the request by throwing ThreadAbortException, so nothing
				// after this call runs on that path.
				context.Response.End();
			}
		}

		/// <summary>
		/// Pushes the session's expiration the site's session period past now.
		/// </summary>
		public static void UpdateSessionExpiration()
		{
			// The new expiration is taken from the database server's clock, not the web server's.
			SQLClientExecute.NonQueryOperation(
				"UPDATE appSession SET sessionExpiration = DATEADD(second, @seconds, CURRENT_TIMESTAMP) WHERE appSessionId = @sessionId",
				new SQLParams { { "seconds", (int)VSASession.GetSessionExpirationTimeInSeconds() }, { "sessionId", VSASession.GetSessionId() } });
		}
	}
}
