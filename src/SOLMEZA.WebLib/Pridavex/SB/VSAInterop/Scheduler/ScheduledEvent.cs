using System.Collections.Generic;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.Utility.Scheduler;
using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;

namespace Pridavex.SB.VSAInterop.Scheduler
{
	/// <summary>
	/// An event of SchedulerFactory: assigned to one agent or to the agents in the session admin's machChecks rows.
	/// With no Admin / SessionId given, the logged-in admin and session are used.
	/// </summary>
	public abstract class ScheduledEvent : IScheduledEvent
	{
		protected readonly string m_scheduleData;
		protected string m_agentGuid;
		protected bool m_agentsInMachChecks;

		protected ScheduledEvent(string scheduleData)
		{
			m_scheduleData = scheduleData;
		}

		public void AssignToAgent(string agentGuid)
		{
			m_agentGuid = agentGuid;
			m_agentsInMachChecks = false;
		}

		public void AssignToAgentsInMachChecks()
		{
			m_agentGuid = null;
			m_agentsInMachChecks = true;
		}

		public bool IsRunBySystem { get; set; }

		public long SessionId { get; set; }

		public AdminInfo Admin { get; set; }

		public List<Variable> Variables { get; set; }

		public abstract void SaveSchedule();

		/// <summary>
		/// A SessionId of 0 means unset, and the current request's session is used instead.
		/// </summary>
		protected long SessionOrLoggedIn
		{
			get { return SessionId != 0 ? SessionId : VSASession.GetSessionId(); }
		}

		protected AdminInfo AdminOrLoggedIn
		{
			// An explicit Admin wins. Otherwise the admin is looked up by SessionId when set, or
			// taken from the current login.
			get { return Admin ?? (SessionId != 0 ? AdminInfo.GetLoggedInAdminInfo(SessionId) : AdminInfo.GetLoggedInAdminInfo()); }
		}

		/// <summary>
		/// The results of a Hermes scheduling call, or ClassicScheduler.Failed with the message of the SysError it returned.
		/// </summary>
		protected static string[] CheckHermesResults(string[] results)
		{
			foreach (string result in results)
			{
				// Throws on the first result containing "<SysError", and results after it are not
				// checked. On success the same array is returned for the caller to read.
				if (result.Contains("<SysError"))
				{
					throw new ClassicScheduler.Failed(new SchedulerHelpers().parseAndReturnResultErrorMessage(result));
				}
			}
			return results;
		}
	}
}
