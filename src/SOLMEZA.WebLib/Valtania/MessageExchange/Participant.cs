/*
 * Keeps one mailbox: a FIFO message queue plus two timestamps that Session.IsStale compares
 * against cutoffs. Pushing updates both timestamps, popping updates only LastTouchTime, and the
 * queue is capped by MessageExchange.Instance.MaxMessageQueueLength.
 */
using System;
using System.Collections.Generic;
using Valtania.Diagnostics;

namespace Valtania.MessageExchange
{
	internal class Participant
	{
		public Participant(Guid id)
		{
			Contract.Assert(id != Guid.Empty, "Empty Guid passed");

			Id = id;
			LastTouchTime = DateTime.Now;


			// Issue #85 : Make sure not to expire a Participant for lack of New Messages coming in yet!
			LastNewMessageTime = LastTouchTime;

			MessageQueue = new Queue<Message>();
		}

		/// <summary>
		/// Takes the given queue and times as they are, so a participant can be rebuilt with
		/// existing state; the queue reference is stored directly.
		/// </summary>
		public Participant(Guid id, DateTime lastTouchTime, DateTime lastNewMessageTime, Queue<Message> messageQueue)
		{
			Contract.Assert(id != Guid.Empty, "Empty Guid passed");

			Id = id;
			LastTouchTime = lastTouchTime;
			LastNewMessageTime = lastNewMessageTime;
			MessageQueue = messageQueue;
		}

		public Guid Id { get; protected set; }

		public DateTime LastTouchTime { get; protected internal set; }
		public DateTime LastNewMessageTime { get; protected internal set; }
		protected internal Queue<Message> MessageQueue { get; set; }

		public void PushMessage(Message message)
		{
			// With a cap of 10, the tenth push fills the queue and the eleventh throws
			// ParticipantMessageQueueFullException, leaving the queue and both times unchanged.
			if(MessageQueue.Count == MessageExchange.Instance.MaxMessageQueueLength)
			{
				throw new ParticipantMessageQueueFullException(Id, MessageQueue.Count);
			}

			Contract.Assert(MessageQueue.Count < MessageExchange.Instance.MaxMessageQueueLength, "Message Count somehow exceeded queue");

			LastTouchTime = DateTime.Now;
			LastNewMessageTime = LastTouchTime;
			MessageQueue.Enqueue(message);
		}

		public Message PopMessage()
		{
			// The touch time is set before Dequeue, which throws InvalidOperationException on an
			// empty queue.
			LastTouchTime = DateTime.Now;

			return MessageQueue.Dequeue();
		}

		public bool IsLastTouchTimeOlderThan(DateTime compareTo)
		{
			return LastTouchTime < compareTo;
		}

		public bool IsLastNewMessageTimeOlderThan(DateTime compareTo)
		{
			return LastNewMessageTime < compareTo;
		}
	}
}
