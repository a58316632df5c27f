/*
 * Decodes a hex session key into bytes at construction and re-encodes them in ToString; a null,
 * empty or undecodable string becomes an InvalidSessionKeyException holding the input.
 */
using System;
using System.Web;
using Valtania.Encode;
using Valtania.Diagnostics;

namespace Valtania.MessageExchange
{
	internal class SessionKey
	{
		public SessionKey(string sessionKey)
		{
			try
			{
				Contract.Assert(!string.IsNullOrEmpty(sessionKey));
				Key = HexCodec.HexDecode(sessionKey);
			}
			catch (Exception e)
			{
				throw new InvalidSessionKeyException(sessionKey, e);
			}
		}

		public override string ToString()
		{
			return HexCodec.HexEncode(Key);
		}

		public byte[] Key{ get; private set; }
	}
}
