using System;

using Valtania;
using Valtania.Diagnostics;

namespace Valtania.MessageExchange
{
	/// <summary>
	/// A ContentType/Value pair included in messages as a body.
	/// </summary>
	internal class Message
	{
		public Message(Buffer content, string contentType)
		{
			// A Buffer cannot be empty or oversized, so a Message always carries real content and
			// a non-empty content type.
			Contract.Assert(content != null, "Null content passed");
			Contract.Assert(!String.IsNullOrEmpty(contentType), "Null contentType passed");

			Content = content;
			ContentType = contentType;
		}

		public Buffer Content
		{ get; protected set; }

		public string ContentType
		{ get; protected set; }
	}
}
