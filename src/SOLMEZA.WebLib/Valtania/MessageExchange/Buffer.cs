using System;
using Valtania;
using Valtania.Diagnostics;

namespace Valtania.MessageExchange
{
	/// <summary>
	/// Buffer instances encapsulate a body of data exchanged in messages.
	/// </summary>
	internal class Buffer
	{
		public Buffer(byte[] data)
		{
			// The data must be non-empty and no larger than MaxMessageSizeBytes; the array is
			// kept, not copied.
			Contract.Assert(data.Length > 0, "Created buffer for 0-length data");
			Contract.Assert(data.Length <= MessageExchange.Instance.MaxMessageSizeBytes, "Created buffer for data larger than max size");

			Data = data;
		}

		public byte[] Data
		{ get; protected set; }
	}
}
