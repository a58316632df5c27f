namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// This is the abstract class that must be inherited to record event notifications in special ways.  
	/// </summary>
	public abstract class EventRecorder
	{
		/// <summary>
		/// Runs on a pool thread before any handler, and if it throws, no handler sees the event.
		/// </summary>
		public abstract void RecordEvent(Event receivedEvent);
	}
}
