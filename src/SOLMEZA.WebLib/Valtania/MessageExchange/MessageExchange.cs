using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Threading;

using Valtania;
using Valtania.Diagnostics;

namespace Valtania.MessageExchange
{
	/// <summary>
	/// The singleton coordinator of the Valtania.MessageExchange service.
	/// </summary>
	internal class MessageExchange
	{
		/// <summary>
		/// Set only when the maintenance thread is started; on an instance built with false it
		/// stays null.
		/// </summary>
		private System.Threading.EventWaitHandle m_shutdownEvent;
		private System.Threading.Thread m_maintenanceThread;

		/// <summary>
		/// Each session appears once here under its Id and twice in SessionsByParticipantId, under
		/// organizer and peer. AddSession and RemoveSession change all three entries together under
		/// m_lock.
		/// </summary>
		protected internal Dictionary<Guid, Session> SessionsBySessionId
		{ get; set; }

		protected internal Dictionary<Guid, Session> SessionsByParticipantId
		{ get; set; }

		protected internal Int32 MaintenanceCycleIntervalMsecs
		{ get; set; }

		protected internal Int32 MaxAgeSinceLastTouchTimeSecs
		{ get; set; }

		protected internal Int32 MaxAgeSinceLastNewMessageSecs
		{ get; set; }

		/// <summary>
		/// Maximum number of bytes allowed in any individual message.
		/// </summary>
		/// <value>Maximum number of bytes allowed in any individual message.</value>
		public Int32 MaxMessageSizeBytes
		{ get; protected internal set; }

		/// <summary>
		/// Maximum number of messages allowed to sit in any single participant's queue.
		/// </summary>
		/// <value>Maximum number of messages allowed in a participant's queue.</value>
		public Int32 MaxMessageQueueLength
		{ get; protected internal set; }

		// Backing field
		private static MessageExchange s_instance;
		private static readonly Object s_instanceLock = new Object();
		/// <summary>
		/// Singleton accessor.
		/// </summary>
		/// <value>The one instance of MessageExchange for which this class is intended to be used.</value>
		public static MessageExchange Instance
		{
			get
			{
				// The lock makes concurrent first reads build only one instance.
				lock (s_instanceLock)
				{
					if (s_instance == null)
					{
						s_instance = new MessageExchange(true);
					}
					return s_instance;
				}
			}

			internal set
			{
				// For testing purposes only, please.
				s_instance = value;
			}
		}

		// Synchronize all communication with the session containers.
		private Object m_lock = new Object();

		protected internal MessageExchange(bool startMaintenanceThread)
		{
			SessionsBySessionId = new Dictionary<Guid, Session>();
			SessionsByParticipantId = new Dictionary<Guid, Session>();
			MaintenanceCycleIntervalMsecs = 5 * 60 * 1000; // Default value: 5 minutes.
			MaxAgeSinceLastTouchTimeSecs = 60; // Default value: 1 minute.
			MaxAgeSinceLastNewMessageSecs = 120; // Default value: 2 minutes.
			MaxMessageSizeBytes = 32000; // Default value.
			MaxMessageQueueLength = 10; // Default value.

			//
			// See if there's anything to override in the configuration file.
			//
			try
			{
				// The five settings are read in order inside one try. The first missing key
				// throws, and everything after it keeps its default. Example: with
				// MaxAgeSinceLastNewMessageSecs missing, the first two come from the configuration
				// and the last three stay 120, 32000 and 10.
				AppSettingsReader reader = new AppSettingsReader();
				this.MaintenanceCycleIntervalMsecs = (Int32)reader.GetValue("MaintenanceCycleIntervalMsecs", typeof(System.Int32));
				this.MaxAgeSinceLastTouchTimeSecs = (Int32)reader.GetValue("MaxAgeSinceLastTouchTimeSecs", typeof(System.Int32));
				this.MaxAgeSinceLastNewMessageSecs = (Int32)reader.GetValue("MaxAgeSinceLastNewMessageSecs", typeof(System.Int32));
				MaxMessageSizeBytes = (Int32)reader.GetValue("MaxMessageSizeBytes", typeof(System.Int32));
				MaxMessageQueueLength = (Int32)reader.GetValue("MaxMessageQueueLength", typeof(System.Int32));

				Contract.Assert(this.MaintenanceCycleIntervalMsecs > 0);
				Contract.Assert(this.MaxAgeSinceLastTouchTimeSecs > 0);
				Contract.Assert(this.MaxAgeSinceLastNewMessageSecs > 0);
				Contract.Assert(this.MaxMessageSizeBytes > 0);
				Contract.Assert(this.MaxMessageQueueLength > 0);
			}
			catch (SystemException e)
			{
				Trace.TraceError("Failed to read configuration settings. Using defaults. Exception = {0}", e.ToString());
			}

			// Start the maintenance thread.
			if (startMaintenanceThread)
			{
				m_shutdownEvent = new ManualResetEvent(false);
				m_maintenanceThread = new Thread(MaintenanceThread);
				// A new Thread is a foreground thread by default, so it keeps the process alive
				// until the shutdown event is set.
				m_maintenanceThread.Start();
			}
		}

		/// <summary>
		/// Push a message to the queue of messages waiting for a participant.
		///
		/// Throw an exception if anything goes wrong.
		/// </summary>
		public virtual void PostMessage(Guid participantId, Message message)
		{
			Contract.Assert(participantId != Guid.Empty);

			try
			{
				Participant participant;
				lock (m_lock)
				{
					// Make sure the specified agent session exists, and that it has a participant with the
					// specified mailboxId.
					if (!SessionsByParticipantId.ContainsKey(participantId))
					{
						throw new ParticipantDoesNotExistException(participantId);
					}
					participant = SessionsByParticipantId[participantId].Participants[participantId];

					// Make sure its message queue isn't full.
					if (participant.MessageQueue.Count == MaxMessageQueueLength)
					{
						throw new ParticipantMessageQueueFullException(
							participant.Id,
							participant.MessageQueue.Count
						);
					}

					participant.PushMessage(message);
				}
			}
			catch (ParticipantDoesNotExistException e)
			{
				// The two known failures pass through unchanged so callers can tell them apart;
				// anything else is wrapped in PostMessageException.
				throw;
			}
			catch (ParticipantMessageQueueFullException e)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new PostMessageException(participantId, e);
			}
		}

		/// <summary>
		/// Take the next message off the queue.
		///
		/// Throw an exception if anything goes wrong.
		/// </summary>
		public virtual Message RetrieveMessage(Guid participantId)
		{
			Contract.Assert(participantId != Guid.Empty);
			
			try
			{
				Participant participant;
				lock (m_lock)
				{
					// Make sure the specified agent session exists, and that it has a participant with the
					// specified mailboxId.
					if (!SessionsByParticipantId.ContainsKey(participantId))
					{
						throw new ParticipantDoesNotExistException(participantId);
					}
					participant = SessionsByParticipantId[participantId].Participants[participantId];

					// If there are no messages waiting, the result is null.
					if (participant.MessageQueue.Count == 0)
					{
						// An empty queue is not an error; callers get null and may poll again.
						return null;
					}

					// Take the next message off the queue.
					return participant.PopMessage();
				}
			}
			catch (ParticipantDoesNotExistException e)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new RetrieveMessageException(participantId, e);
			}
		}

		/// <summary>
		/// Destroy an existing session possibly created by two other applications like the PridavexSyncClient and
		/// the webbrowser.
		/// </summary>
		public virtual void DestroySession(Guid sessionId)
		{
			Contract.Assert(sessionId != Guid.Empty);
			
			try
			{
				Session session;
				lock (m_lock)
				{
					// Make sure the specified agent session exists
					if (!SessionsBySessionId.ContainsKey(sessionId))
					{
						throw new SessionDoesNotExistException(sessionId);
					}
					session = SessionsBySessionId[sessionId];

					// Remove the session and its participants from our data structures.
					RemoveSession(session);
				}
			}
			catch (SessionDoesNotExistException e)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new DestroySessionException(sessionId, e);
			}
		}

		/// <summary>
		/// Touch a session's timestamp.
		/// </summary>
		public void PokeSession(Guid sessionId, Guid participantId)
		{
			try
			{
				Session session;
				lock (m_lock)
				{
					// Make sure the specified agent session exists
					if (!SessionsBySessionId.ContainsKey(sessionId))
					{
						throw new SessionDoesNotExistException(sessionId);
					}
					session = SessionsBySessionId[sessionId];

					// Touch the session on behalf of the participant.
					session.Poke(participantId);
				}
			}
			catch (ParticipantDoesNotExistException e)
			{
				// Poke may report an unknown participant, and that passes through unwrapped.
				throw;
			}
			catch (SessionDoesNotExistException e)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new PokeSessionException(sessionId, e);
			}
		}

		/// <summary>
		/// Fetch the session key for a given session.
		/// </summary>
		public SessionKey GetSessionKey(Guid sessionId)
		{
			// This method has no wrapping, so SessionDoesNotExistException reaches the caller as
			// is.
			Session session;
			SessionKey key;
			lock (m_lock)
			{
				// Make sure the specified agent session exists
				if (!SessionsBySessionId.ContainsKey(sessionId))
				{
					throw new SessionDoesNotExistException(sessionId);
				}
				session = SessionsBySessionId[sessionId];
				key = session.SessionKey;
			}
			return key;
		}

		/// <summary>
		/// Whether a participant is one of the given session's.
		/// </summary>
		public bool IsParticipantOf(Guid sessionId, Guid participantId)
		{
			lock (m_lock)
			{
				// An unknown session gives false instead of throwing.
				return SessionsBySessionId.ContainsKey(sessionId) && SessionsBySessionId[sessionId].Participants.ContainsKey(participantId);
			}
		}

		/// <summary>
		/// Register a session and its participants.
		/// </summary>
		protected internal void AddSession(Session session)
		{
			lock (m_lock)
			{
				// Assert that we're not using one of these IDs already. Collisions are extremely
				// unlikely and hopefully indicative of a bug when they happen.
				Contract.Assert(!SessionsBySessionId.ContainsKey(session.Id), "SessionId {0} is in use.", session.Id);
				Contract.Assert(!SessionsByParticipantId.ContainsKey(session.Organizer.Id), "OrganizerId {0} is in use.", session.Organizer.Id);
				Contract.Assert(!SessionsByParticipantId.ContainsKey(session.Peer.Id), "PeerId {0} is in use.", session.Peer.Id);

				// Add the session.
				SessionsBySessionId.Add(session.Id, session);
				SessionsByParticipantId.Add(session.Organizer.Id, session);
				SessionsByParticipantId.Add(session.Peer.Id, session);
			}
		}

		protected internal uint RemoveStaleSessions()
		{
			Contract.Assert(MaxAgeSinceLastTouchTimeSecs > 0);
			Contract.Assert(MaxAgeSinceLastNewMessageSecs > 0);

			// Example with the defaults at 12:00:00: the touch limit is 11:59:00 and the
			// new-message limit is 11:58:00.
			DateTime now = DateTime.Now;

			// The oldest last touch time that's still valid.
			DateTime oldestLastTouchTime = now.AddSeconds(-1 * MaxAgeSinceLastTouchTimeSecs);

			// Sessions last created nearer to now than this time are considered "in use" and so
			// are preserved here.
			DateTime oldestLastNewMessageTime = now.AddSeconds(-1 * MaxAgeSinceLastNewMessageSecs);

			// Remove stale sessions with this nailed-down time so that tests that reproduce
			// stale sessions don't need to wait for a long period of time to preserve test
			// run time and so the days of the week tests of stale sessions are deterministic.
			return RemoveStaleSessions(oldestLastTouchTime, oldestLastNewMessageTime);
		}

		protected internal uint RemoveStaleSessions(DateTime oldestLastTouchTime, DateTime oldestLastNewMessageTime)
		{
			// Stale sessions are collected first and removed afterwards, since a Dictionary cannot
			// be changed while it is being enumerated.
			List<Session> staleSessions = new List<Session>();
			// The lock is re-entrant, so taking m_lock again in RemoveSession on this thread does
			// not block.
			lock (m_lock)
			{
				// Find the sessions that are stale.
				foreach (KeyValuePair<Guid, Session> entry in SessionsBySessionId)
				{
					Session s = entry.Value;
					if (s.IsStale(oldestLastTouchTime, oldestLastNewMessageTime))
					{
						staleSessions.Add(s);
					}
				}

				// Remove 'em.
				uint count = 0;
				foreach (Session s in staleSessions)
				{
					RemoveSession(s);
					++count;
				}
				return count;
			}
		}

		protected internal void RemoveSession(Session session)
		{
			// Each Remove is the argument of its assert, so these calls do the removing
			// themselves.
			lock (m_lock)
			{
				// Remove any references to the session being removed.
				Contract.Assert(SessionsBySessionId.Remove(session.Id));
				Contract.Assert(SessionsByParticipantId.Remove(session.Organizer.Id));
				Contract.Assert(SessionsByParticipantId.Remove(session.Peer.Id));
			}
		}

		/// <summary>
		/// Maintenance thread entry point. Performs a periodic cleanup task of removing
		/// stale sessions. Terminates on shutdown event signal.
		/// </summary>
		public void MaintenanceThread()
		{
			try
			{
				// A thread shall run until the shutdown event is signaled.
				while (true)
				{
					// Wait for a while...
					Contract.Assert(MaintenanceCycleIntervalMsecs > 0);
					// WaitOne returns true only when the event is signaled and false on timeout.
					// Cleanup therefore runs once per interval, the first time after one full
					// interval (300000 ms by default).
					if (m_shutdownEvent.WaitOne(MaintenanceCycleIntervalMsecs))
					{
						// Time to exit.
						Trace.TraceInformation("MessageExchange.MaintenanceThread() shutdown event signaled. Terminating thread.");
						break;
					}
					Trace.TraceInformation("MessageExchange.MaintenanceThread(): Starting maintenance cycle...");

					//
					// ... and then remove stale sessions.
					//
					try
					{
						// A failed cycle is logged and the loop goes on; only a failure outside
						// this try ends the thread.
						uint numStaleSessions = RemoveStaleSessions();
						Trace.TraceInformation("MessageExchange.MaintenanceThread(): {0} stale sessions removed.", numStaleSessions);

					}
					catch (System.Exception e)
					{
						Trace.TraceError("Failed during stale session cleanup. Continuing after sleep. Exception = {0}", e.ToString());
					}

					// Next cycle.
					Trace.TraceInformation("MaintenanceThread(): Maintenance cycle finished.");
				}

				// Maintenance tasks complete.
			}
			catch (System.Exception e)
			{
				Trace.TraceError("Failed in MaintenanceThread(). Terminating thread. Exception = {0}", e.ToString());
			}
		}
	}
}
