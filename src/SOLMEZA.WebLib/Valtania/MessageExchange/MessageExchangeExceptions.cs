/*
 * Exception types raised by the message exchange and its HTTP handlers; their messages carry the
 * session or participant id, or a byte count, which the handlers' error reporters use when mapping
 * them to status codes. Operation-level types such as PostMessageException wrap unexpected
 * failures as inner exceptions, while the does-not-exist and queue-full types are rethrown
 * unwrapped so their own reporters still apply.
 */
using System;

namespace Valtania.MessageExchange
{
	public class ParticipantDoesNotExistException : Exception
	{
		public ParticipantDoesNotExistException(Guid participantId) : base(participantId.ToString())
		{}
	}

	public class ParticipantMessageQueueFullException : Exception
	{
		/// <summary>
		/// Raised when the queue count equals MaxMessageQueueLength, so with the default of 10 the
		/// message reads "Queue Length: 10".
		/// </summary>
		public ParticipantMessageQueueFullException(Guid participantId, Int32 messageQueueLength) :
			base(String.Format("Participant: {0}. Queue Length: {1}", participantId.ToString(), messageQueueLength))
		{}
	}

	public class SessionDoesNotExistException : Exception
	{
		public SessionDoesNotExistException(Guid sessionId) : base(sessionId.ToString())
		{}
	}

	public class PostMessageException : Exception
	{
		public PostMessageException(Guid participantId, System.Exception innerException) : base(participantId.ToString(), innerException)
		{}
	}

	public class RetrieveMessageException : Exception
	{
		public RetrieveMessageException(Guid participantId, System.Exception innerException) : base(participantId.ToString(), innerException)
		{}
	}

	public class DestroySessionException : Exception
	{
		public DestroySessionException(Guid sessionId, System.Exception innerException) : base(sessionId.ToString(), innerException)
		{}
	}

	public class PokeSessionException : Exception
	{
		public PokeSessionException(Guid sessionId, System.Exception innerException) : base(sessionId.ToString(), innerException)
		{}
	}

	public class ComputeSignatureException : Exception
	{
		public ComputeSignatureException(Guid sessionId, DateTime timeStamp, System.Exception innerException) :
			base("SessionId=" + sessionId.ToString() + ", Timestamp=" + timeStamp.ToString(), innerException)
		{}
	}

	public class ReadRequestBodyFailedException : Exception
	{
		public ReadRequestBodyFailedException(System.Int32 contentLengthBytes, System.Exception innerException) :
			base(String.Format("ContentLength: {0} bytes", contentLengthBytes), innerException)
		{}
	}

	public class AuthenticateSessionException : Exception
	{
		/// <summary>
		/// innerException is null when the auth check simply returns false rather than throwing,
		/// and sessionId is Guid.Empty when the master-admin check fails.
		/// </summary>
		public AuthenticateSessionException(Guid sessionId, System.Exception innerException) :
			base(String.Format("SessionId: {0}", sessionId.ToString()), innerException)
		{}
	}
}
