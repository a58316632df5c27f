using Pridavex.SB.VSAInterop.Admin;
using Pridavex.Utility.Scheduler;

namespace Pridavex.SB.VSAInterop.Scheduler
{
	/// <summary>
	/// A Hermes endpoint task, scheduled through the Hermes "EventScheduler" web service; its data keeps #GETVARGUID#,
	/// which Hermes replaces by each agent's GUID when it runs the task.
	/// </summary>
	public class ScheduledEndpoint : ScheduledEvent
	{
		private readonly EndpointSchedulerData m_data;

		public ScheduledEndpoint(EndpointSchedulerData data, string scheduleData) : base(scheduleData)
		{
			m_data = data;
		}

		public override void SaveSchedule()
		{
			AdminInfo admin = AdminOrLoggedIn;
			string result;
			// Both branches yield one result string. A SysError in it throws
			// ClassicScheduler.Failed.
			if (m_agentsInMachChecks)
			{
				// A run-now endpoint passes a null m_scheduleData to the service.
				// SessionOrLoggedIn is narrowed to int.
				result = new SchedulerHelpers().scheduleTaskForAgentsInMachChecksTable(m_scheduleData, admin.ID, (int)SessionOrLoggedIn,
					m_data.Description, m_data.Endpoint, m_data.Data);
			}
			else
			{
				result = new SchedulerHelpers().scheduleTaskOnAgent(m_scheduleData, m_agentGuid, admin.ID, (int)SessionOrLoggedIn,
					m_data.Description, m_data.Endpoint, m_data.Data);
			}
			CheckHermesResults(new string[] { result });
		}
	}
}
