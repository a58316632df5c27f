/*
 * SaveSchedule branches on scheduleData. Null means the procedure runs immediately through
 * ClassicScheduler. Otherwise Hermes schedules are created, and the prompt variables are attached
 * to each schedule id Hermes returns. The targets come from whichever of the base class's
 * AssignToAgent or AssignToAgentsInMachChecks was called last.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.Utility.Scheduler;

namespace Pridavex.SB.VSAInterop.Scheduler
{
	/// <summary>
	/// An agent procedure: run now as scriptAssignment rows (with its scriptPromptVars), recurring as a Hermes agent-procedure event.
	/// </summary>
	public class ScheduledScript : ScheduledEvent
	{
		private readonly long m_scriptId;

		public ScheduledScript(long scriptId, string scheduleData) : base(scheduleData)
		{
			m_scriptId = scriptId;
		}

		private ScriptPrompt Prompt
		{
			// Built anew on each read; null when no Variables were set.
			get { return Variables == null ? null : new ScriptPrompt { ScriptId = m_scriptId, Variables = Variables }; }
		}

		public override void SaveSchedule()
		{
			if (m_scheduleData == null)
			{
				// Without prompt variables, one batch call covers all of the admin's machChecks
				// agents.
				if (m_agentsInMachChecks && Prompt == null)
				{
					ClassicScheduler.ScheduleScriptForAgentsInMachChecks(m_scriptId, DateTime.Now, AdminOrLoggedIn);
				}
				else if (m_agentsInMachChecks)
				{
					// one assignment per agent, each with its scriptPromptVars
					AdminInfo admin = AdminOrLoggedIn;
					// Rows are selected for the same admin whose name goes on each assignment.
					SqlCommand command = new SqlCommand("SELECT agentGuid FROM machChecks WHERE sessionAdminId = @adminId");
					command.Parameters.AddWithValue("adminId", admin.ID);
					foreach (DataRow row in GenericClient.ExecuteDataTable(command).Rows)
					{
						ClassicScheduler.ScheduleScript(m_scriptId, Convert.ToString(row["agentGuid"]), DateTime.Now, null, null, null, admin.Name, null, Prompt);
					}
				}
				else
				{
					// A system run records no admin name, and an admin that fails IsValid also
					// gives null.
					AdminInfo admin = IsRunBySystem ? null : AdminOrLoggedIn;
					ClassicScheduler.ScheduleScript(m_scriptId, m_agentGuid, DateTime.Now, null, null, null,
						admin != null && admin.IsValid ? admin.LoginName : null, null, Prompt);
				}
			}
			else
			{
				AdminInfo admin = AdminOrLoggedIn;
				string scriptName = Script.GetScriptNameFromId(m_scriptId);
				string[] results;
				if (m_agentsInMachChecks)
				{
					new SchedulerHelpers().createScheduleForAgentsInMachChecksTable(m_scheduleData, m_scriptId, scriptName, admin.ID, (int)SessionOrLoggedIn, out results);
				}
				else
				{
					new SchedulerHelpers().createScheduleForAgent(m_scheduleData, m_scriptId, scriptName, m_agentGuid, admin.ID, (int)SessionOrLoggedIn, out results);
				}
				ScriptPrompt prompt = Prompt;
				// CheckHermesResults checks every result before returning, so a SysError throws
				// ClassicScheduler.Failed before any prompt is saved. Each returned result is then
				// read as a numeric schedule id.
				foreach (string orgCalendarScheduleId in CheckHermesResults(results))
				{
					if (prompt != null)
					{
						prompt.SaveToHermesEvent(Convert.ToInt64(orgCalendarScheduleId));
					}
				}
			}
		}
	}
}
