/*
 * Pairs two participants, an organizer and a peer, under one id and key, and indexes them by id in
 * Participants. IsStale decides expiry from both participants' timestamps, and Poke refreshes one
 * participant to keep the session alive.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Valtania.Diagnostics;

namespace Valtania.MessageExchange
{
	internal class Session
	{
		public Session(Guid id, SessionKey sessionKey, Participant organizer, Participant peer)
		{
			Contract.Assert(id != Guid.Empty);
			Contract.Assert(sessionKey != null);
			Contract.Assert(organizer != null);
			Contract.Assert(peer != null);

			Id = id;
			SessionKey = sessionKey;
			Organizer = organizer;
			Peer = peer;
			Participants = new Dictionary<Guid, Participant>();

			Participants[organizer.Id] = organizer;
			Participants[peer.Id] = peer;
		}

		public Guid Id { get; protected set; }
		
		public SessionKey SessionKey { get; protected set; }

		public Participant Organizer { get; protected set; }

		public Participant Peer { get; protected set; }

		// This holds whatever any Notifier might have wanted to store and recall during this session. For example this could be a local handle for the session.
		public object AgentNotifierToken { get; set; }

		public Dictionary<Guid, Participant> Participants { get; protected set; }

		public bool IsStale(DateTime oldestLastTouchTime, DateTime oldestLastNewMessageTime)
		{
			// The session is stale when neither side has had a new message since its cutoff, or
			// neither side has been touched since its cutoff, so one active participant keeps it
			// alive. For example, if the organizer was touched after the touch cutoff and the peer
			// before it, the touch rule is false.
			if(Organizer.IsLastNewMessageTimeOlderThan(oldestLastNewMessageTime) && Peer.IsLastNewMessageTimeOlderThan(oldestLastNewMessageTime))
			{
				return true;
			}

			return Organizer.IsLastTouchTimeOlderThan(oldestLastTouchTime) && Peer.IsLastTouchTimeOlderThan(oldestLastTouchTime);
		}

		public void Poke(Guid participantId)
		{
			Poke(participantId, DateTime.Now);
		}

		protected internal void Poke(Guid participantId, DateTime newTimeStamp)
		{
			// Only the two member ids are accepted; any other id raises
			// ParticipantDoesNotExistException before the dictionary lookup.
			if(participantId != Organizer.Id && participantId != Peer.Id)
			{
				throw new ParticipantDoesNotExistException(participantId);
			}

			var participant = Participants[participantId];

			participant.LastTouchTime = newTimeStamp;
			participant.LastNewMessageTime = newTimeStamp;
		}
	}
}
