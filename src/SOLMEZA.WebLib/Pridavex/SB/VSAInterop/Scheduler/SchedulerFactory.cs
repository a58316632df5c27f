namespace Pridavex.SB.VSAInterop.Scheduler
{
	/// <summary>
	/// Makes the events the module schedules: agent procedures (run now through ClassicScheduler's scriptAssignment,
	/// recurring through Hermes) and Hermes endpoint tasks (through the Hermes "EventScheduler" web service).
	/// scheduleData is the scheduler's recurrence JSON ("name":"value",...); a run-now event has none.
	/// </summary>
	public class SchedulerFactory
	{
		/// <summary>
		/// Singleton. The factory keeps no state, and each call returns a new event.
		/// </summary>
		private static readonly SchedulerFactory s_instance = new SchedulerFactory();

		private SchedulerFactory() { }

		public static SchedulerFactory Instance
		{
			get { return s_instance; }
		}

		public IScheduledEvent CreateRunNowScript(long scriptId)
		{
			// A null scheduleData is what makes SaveSchedule take the run-now path.
			return new ScheduledScript(scriptId, null);
		}

		public IScheduledEvent CreateRecurringScript(long scriptId, string scheduleData)
		{
			return new ScheduledScript(scriptId, scheduleData);
		}

		public IScheduledEvent CreateRunNowEndpoint(EndpointSchedulerData data)
		{
			return new ScheduledEndpoint(data, null);
		}

		public IScheduledEvent CreateRecurringEndpoint(EndpointSchedulerData data, string scheduleData)
		{
			return new ScheduledEndpoint(data, scheduleData);
		}
	}
}
