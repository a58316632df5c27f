/*
 * RecordEvent overrides the EventRecorder hook and runs one parameterized INSERT per call, with
 * nothing read back or batched, so each received event becomes one row as soon as it arrives.
 */
using Newtonsoft.Json;
using Valtania.DB.SQL;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// Records each received event as a row of applicationEvents (its name/value list as JSON).
	/// </summary>
	public class EventDatabaseRecorder : EventRecorder
	{
		public override void RecordEvent(Event receivedEvent)
		{
			// EventType is stored as its ToString() text rather than its raw value, while the
			// property list goes in one column as a single JSON string.
			SQLClientExecute.NonQueryOperation(
				@"INSERT INTO applicationEvents (eventType, eventDate, eventSummary, agentGuid, sourceVersion, eventProperties)
					VALUES (@eventType, @eventDate, @eventSummary, @agentGuid, @sourceVersion, @eventProperties)",
				new SQLParams {
					{ "eventType", receivedEvent.EventType.ToString() },
					{ "eventDate", receivedEvent.EventDate },
					{ "eventSummary", receivedEvent.EventSummary },
					{ "agentGuid", receivedEvent.AgentGuid },
					{ "sourceVersion", receivedEvent.SourceVersion },
					{ "eventProperties", JsonConvert.SerializeObject(receivedEvent.EventPropertyList) } });
		}
	}
}
