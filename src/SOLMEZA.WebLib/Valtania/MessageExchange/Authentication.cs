using System;
using System.Security.Cryptography;
using System.Text;
using Valtania;
using Valtania.Diagnostics;
using Valtania.Encode;
using Valtania.Net;

namespace Valtania.MessageExchange
{
	/// <summary>
	/// Authentication generates and verifies the "auth" string used to authenticate browser
	/// clients to the Valtania.MessageExchange service as described in
	/// "Valtania.MessageExchange Protocol".
	/// </summary>
	internal class Authentication
	{
		public Authentication(SessionKey sessionKey)
		{
			SessionKey = sessionKey;
		}

		public SessionKey SessionKey
		{ get; protected set; }

		/// <summary>
		/// Compute the value for inclusion in the "auth" parameter in Valtania.MessageExchange
		/// requests.
		/// </summary>
		/// <returns>
		/// The computed signature. There are no errors per se, but exceptions can be thrown
		/// (see "throws").
		/// </returns>
		/// <throws>ComputeSignatureException if anything goes wrong.</throws>
		public string ComputeSignature(Guid sessionId, DateTime dateTime)
		{
			try
			{
				// The signature is a cryptographic hash over the concatenation of the session id
				// and the current time signed with the session key.
				string authString = GetAuthenticationString(sessionId, dateTime);
				// Keyed with the session key; the hash, the UTF-8 encoding and the hex output must
				// all match the verifier's exactly.
				var hmac = new System.Security.Cryptography.HMACSHA1(SessionKey.Key);

				// Convert the data to compute a hash of into a byte stream (UTF8).
				var encoding = new System.Text.UTF8Encoding();
				byte[] authStringBytes = encoding.GetBytes(authString);
				byte[] hash = hmac.ComputeHash(authStringBytes);

				// Convert the raw hash into a hex string.
				return HexCodec.HexEncode(hash);
			}
			catch (Exception e)
			{
				// Every failure, including a null SessionKey, is rethrown with the session id and
				// time attached.
				throw new ComputeSignatureException(sessionId, dateTime, e);
			}
		}

		/// <summary>
		/// Obtain the exact string used to compute the "auth" parameter in Valtania.MessageExchange
		/// requests.
		/// </summary>
		/// <returns>
		/// The string used to compute the "auth" parameter.
		/// </returns>
		internal static string GetAuthenticationString(Guid sessionId, DateTime dateTime)
		{
			// An empty session id is rejected.
			Contract.Assert(sessionId != Guid.Empty);

			// The signature is a cryptographic hash over the concatenation of the session id
			// and the current time signed with the session key.
			string sessionIdString = sessionId.ToString("D");
			// The "s" format gives a sortable time to whole seconds with no time-zone marker, so a
			// signature differs when the time differs by a second or more, or when the same
			// instant is held as a local rather than a UTC DateTime.
			string timeString = dateTime.ToString("s");
			// No separator between the parts; the "D" Guid is always 36 characters with hyphens,
			// so the time starts at character 36.
			return sessionIdString + timeString;
		}
	}
}
