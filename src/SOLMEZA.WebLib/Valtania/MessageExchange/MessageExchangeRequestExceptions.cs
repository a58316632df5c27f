/*
 * Exception types for handling message-exchange requests. Each passes its message, and its inner
 * exception where one is given, on to Exception. InvalidSessionKeyException builds its message as
 * "invalid: " followed by the key. CreateSessionException always uses the same fixed text.
 */
using System;

namespace Valtania.MessageExchange
{
	public class ProcessRequestException : Exception
	{
		public ProcessRequestException(string message) : base(message)
		{}

		public ProcessRequestException(string message, System.Exception innerException) : base(message, innerException)
		{}
	}

	public class InvalidSessionKeyException : Exception
	{
		public InvalidSessionKeyException(string sessionKey, System.Exception innerException) : base("invalid: " + sessionKey, innerException)
		{}
	}

	public class InvalidNotifierException : Exception
	{
		public InvalidNotifierException(string message, System.Exception innerException) : base(message, innerException)
		{}
	}

	public class CreateSessionException : Exception
	{
		public CreateSessionException(System.Exception innerException) : base("The session could not be created", innerException)
		{}
	}
}
