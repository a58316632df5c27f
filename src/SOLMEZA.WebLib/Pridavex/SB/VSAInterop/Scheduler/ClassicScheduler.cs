using System;
using System.Data.SqlClient;

using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.Scheduler
{
	/// <summary>
	/// Static helpers that write scriptAssignment rows directly. The type is never instantiated.
	/// </summary>
	public class ClassicScheduler
	{
		/// <summary>
		/// Prevent lookup on every call
		/// </summary>
		private static string m_scriptAssignmentSql = null;

		private ClassicScheduler() { }

		/// <summary>
		/// Channel designated for high priority administrative scripts
		/// </summary>
		public static readonly int HIGH_PRIORITY_CHANNEL = 1;

		/// <summary>
		/// Number of seconds in a day
		/// </summary>
		private const int SECONDS_IN_A_DAY = 86400;

		/// <summary>
		/// Minimum server version whose scriptAssignment table has the scriptPriority column.
		/// </summary>
		private const int SCRIPT_PRIORITY_MINIMUM_SUPPORTED_VERSION = 5090119;

		public class Failed : Exception
		{
			public Failed(string message) : base(message) { }
			public Failed(string message, Exception innerException) : base(message, innerException) { }
		}

		/// <summary>
		/// Gets the SQL for script assignment.  This will change depending on the version of the server;
		/// newer servers also take a script priority.
		/// </summary>
		/// <returns></returns>
		public static string GetScriptAssignmentSql()
		{
			// Built once, then cached for the life of the AppDomain. The server version is read
			// only on the first call, so a version change is not seen until restart.
			if (string.IsNullOrEmpty(m_scriptAssignmentSql))
			{
				// The column list and the @parameter list are both joined from this one array, so
				// the nth column always binds the nth parameter. The first name gets its "@" from
				// the format string and the rest from the ", @" separator. With priority this
				// gives "(scriptName, scriptId, ..., scriptPriority) VALUES (NULL, @scriptId, ...,
				// @scriptPriority)".
				var parameters = new System.Collections.Generic.List<string>();
				parameters.AddRange(new string[]
				{
					"scriptId", "agentGuid", "execScriptTime", "runcount", "loglevel", "execPeriod", "actionAdmin"
				});

				if (VSAVersion.GetVSAVersionAsInt() >= SCRIPT_PRIORITY_MINIMUM_SUPPORTED_VERSION)
				{
					parameters.Add("scriptPriority");
				}

				string[] parameterArray = parameters.ToArray();

				// scriptName is always inserted as NULL. SCOPE_IDENTITY returns the new row's id
				// for ExecuteScalar.
				m_scriptAssignmentSql = string.Format(@"
														INSERT INTO scriptAssignment
															(scriptName, {0})
														VALUES
															(NULL, @{1});

														SELECT SCOPE_IDENTITY()", string.Join(", ", parameterArray), string.Join(", @", parameterArray));
			}

			return m_scriptAssignmentSql;
		}

		/// <summary>
		/// Schedule a script on an agent
		/// </summary>
		/// <param name="scriptId">Script ID</param>
		/// <param name="agentGuid">Machine GUID</param>
		/// <param name="execScriptTime">When the script will be run</param>
		/// <returns></returns>
		public static long ScheduleScript(long scriptId, string agentGuid, DateTime execScriptTime)
		{
			// Null arguments take the full overload's defaults: runCount 1, logLevel 0, period one
			// day, actionAdmin "*System*", priority 0.
			return ScheduleScript(scriptId, agentGuid, execScriptTime, null, null, null, null);
		}

		public static long ScheduleScript(long scriptId, string agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod)
		{
			return ScheduleScript(scriptId, agentGuid, execScriptTime, runCount, logLevel, execPeriod, null);
		}

		public static long ScheduleScript(long scriptId, string agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod, string actionAdmin)
		{
			return ScheduleScript(scriptId, agentGuid, execScriptTime, runCount, logLevel, execPeriod, actionAdmin, null);
		}

		public static long ScheduleScript(long scriptId, string agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod, string actionAdmin, int? scriptPriority)
		{
			return ScheduleScript(scriptId, agentGuid, execScriptTime, runCount, logLevel, execPeriod, actionAdmin, scriptPriority, null);
		}

		/// <summary>
		/// Schedule a script on an agent
		/// </summary>
		/// <param name="scriptId">Script ID</param>
		/// <param name="agentGuid">Machine GUID</param>
		/// <param name="execScriptTime">When the script will be run</param>
		/// <param name="runCount">How many times the script should run</param>
		/// <param name="logLevel">Log level for actions</param>
		/// <param name="execPeriod">How often the script should be run</param>
		/// <param name="actionAdmin">Admin scheduling the script</param>
		/// <param name="scriptPriority"></param>
		/// <param name="scriptPrompt"></param>
		public static long ScheduleScript(long scriptId, string agentGuid, DateTime execScriptTime,
			int? runCount, int? logLevel, TimeSpan? execPeriod, string actionAdmin, int? scriptPriority,
			ScriptPrompt scriptPrompt)
		{
			// The prompt must belong to the same script. This is checked before any row is
			// written.
			if (scriptPrompt != null && scriptPrompt.ScriptId != scriptId)
			{
				//this is a data integrity issue, don't schedule
				throw new ClassicScheduler.Failed("Invalid script id in prompt");
			}
			var cmd = new SqlCommand(GetScriptAssignmentSql());

			// Uses the same version test as GetScriptAssignmentSql. The SQL names @scriptPriority
			// only above that threshold, so the two tests must stay in step.
			if (VSAVersion.GetVSAVersionAsInt() >= SCRIPT_PRIORITY_MINIMUM_SUPPORTED_VERSION)
			{
				cmd.Parameters.AddWithValue("scriptPriority", scriptPriority ?? 0);
			}

			// The period is stored in whole seconds, and a null period means one day (86400). For
			// example, 2 hours gives 7200. Convert.ToInt32 rounds fractional seconds to the
			// nearest integer. A value beyond Int32 throws OverflowException, which is caught here
			// so 86400 stays.
			int secs = SECONDS_IN_A_DAY;
			if (execPeriod != null)
			{
				try { secs = Convert.ToInt32(execPeriod.Value.TotalSeconds); }
				catch { } //out of Int32 range: keep the default of one day
			}

			// With a prompt, the row is first inserted one day ahead, so it is not due yet while
			// its prompt variables are saved. The requested time is written below once they are.
			cmd.Parameters.AddRange(new[] {
				new SqlParameter("scriptId", scriptId),
				new SqlParameter("agentGuid", agentGuid),
				new SqlParameter("execScriptTime",  scriptPrompt == null ? execScriptTime : DateTime.Now.AddDays(1)),
				new SqlParameter("runCount", runCount ?? 1),
				new SqlParameter("logLevel", logLevel ?? 0),
				new SqlParameter("execPeriod", secs),
				new SqlParameter("actionAdmin", actionAdmin ?? "*System*")});
			
			var result = Convert.ToInt64(GenericClient.ExecuteScalar(cmd));

			if (scriptPrompt != null)
			{
				// The variables are keyed by the new assignment id, so this can only run after the
				// insert.
				scriptPrompt.SaveToScriptPromptVars(result);
				
				// Puts back the caller's execScriptTime now that the prompt variables exist.
				cmd = new SqlCommand(@"	UPDATE scriptAssignment
										SET execScriptTime = @execScriptTime
										WHERE id = @scriptAssignmentId");

				cmd.Parameters.AddRange(new[] {
				new SqlParameter("scriptAssignmentId", result),
				new SqlParameter("execScriptTime", execScriptTime)});

				GenericClient.ExecuteNonQuery(cmd);
			}

			return result;
		}

		/// <summary>
		/// Schedule a script on an agent
		/// </summary>
		/// <param name="scriptId">Script ID</param>
		/// <param name="agentGuid">Machine GUID</param>
		/// <param name="execScriptTime">When the script will be run</param>
		public static void ScheduleScriptWithoutDuplicate(long scriptId, string agentGuid, DateTime execScriptTime)
		{
			// Unlike ScheduleScript, a null period here is stored as 0 seconds, not one day.
			ScheduleScriptWithoutDuplicate(scriptId, agentGuid, execScriptTime, null, null, null, null);
		}

		/// <summary>
		/// Schedule a script on an agent
		/// </summary>
		/// <param name="scriptId">Script ID</param>
		/// <param name="agentGuid">Machine GUID</param>
		/// <param name="execScriptTime">When the script will be run</param>
		/// <param name="runCount">How many times the script should run</param>
		/// <param name="logLevel">Log level for actions</param>
		/// <param name="execPeriod">How often the script should be run</param>
		public static void ScheduleScriptWithoutDuplicate(long scriptId, string agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod)
		{
			ScheduleScriptWithoutDuplicate(scriptId, agentGuid, execScriptTime, runCount, logLevel, execPeriod, null);
		}

		/// <summary>
		/// Schedule a script on an agent
		/// </summary>
		/// <param name="scriptId">Script ID</param>
		/// <param name="agentGuid">Machine GUID</param>
		/// <param name="execScriptTime">When the script will be run</param>
		/// <param name="runCount">How many times the script should run</param>
		/// <param name="logLevel">Log level for actions</param>
		/// <param name="execPeriod">How often the script should be run</param>
		/// <param name="actionAdmin">Admin scheduling the script</param>
		public static void ScheduleScriptWithoutDuplicate(long scriptId, string agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod, string actionAdmin)
		{
			// Upsert on (scriptId, agentGuid). An existing row, or every matching row if there are
			// several, gets only execScriptTime changed. runCount, logLevel, period and admin
			// apply only to a new row. No id is returned.
			var cmd = new SqlCommand(@"	IF EXISTS (SELECT scriptId FROM scriptAssignment WHERE scriptId = @scriptId AND agentGuid = @agentGuid)
												BEGIN
													UPDATE scriptAssignment 
													SET execScriptTime = @execScriptTime
													WHERE scriptId = @scriptId AND agentGuid = @agentGuid 
												END
												ELSE
												BEGIN
													INSERT INTO scriptAssignment
													(scriptId,  agentGuid,  execScriptTime,  runcount,  loglevel,  execPeriod,  actionAdmin)
													VALUES
													(@scriptId, @agentGuid, @execScriptTime, @runCount, @logLevel, @execPeriod, @actionAdmin)
												END");

			cmd.Parameters.AddRange(new[] {
				new SqlParameter("scriptId", scriptId),
				new SqlParameter("agentGuid", agentGuid),
				new SqlParameter("execScriptTime", execScriptTime),
				new SqlParameter("runCount", runCount ?? 1),
				new SqlParameter("logLevel", logLevel ?? 0),
				new SqlParameter("execPeriod", execPeriod == null ? 0 : (int)Math.Min(execPeriod.Value.TotalSeconds, int.MaxValue)),
				new SqlParameter("actionAdmin", actionAdmin ?? "*System*")});

			GenericClient.ExecuteNonQuery(cmd);
		}

		/// <summary>
		/// Schedule a script for execution on all machines that are currently shown in machchecks
		/// </summary>
		/// <param name="scriptId">Script Id</param>
		/// <param name="execScriptTime">Time to execute script</param>
		/// <param name="actionAdmin">actionAdmin</param>
		public static void ScheduleScriptForAgentsInMachChecks(long scriptId, DateTime execScriptTime, AdminInfo actionAdmin)
		{
			ScheduleScriptForAgentsInMachChecks(scriptId, execScriptTime, null, null, null, actionAdmin);
		}

		/// <summary>
		/// Schedule a script for execution on all machines that are currently shown in machchecks
		/// </summary>
		/// <param name="scriptId">Script Id</param>
		/// <param name="execScriptTime">Time to execute script</param>
		/// <param name="runCount">runCount</param>
		/// <param name="logLevel">logLevel</param>
		/// <param name="execPeriod">execPeriod</param>
		/// <param name="actionAdmin">actionAdmin</param>
		public static void ScheduleScriptForAgentsInMachChecks(long scriptId, DateTime execScriptTime, int? runCount,
			int? logLevel, TimeSpan? execPeriod, AdminInfo actionAdmin)
		{
			// One row per machChecks row of this admin; with none, nothing is inserted.
			// actionAdmin must not be null, since both Name and ID are read from it.
			string qry = @"	INSERT INTO scriptAssignment
								( agentGuid, scriptId, execScriptTime, runCount, logLevel, execPeriod, actionAdmin)
								(
									SELECT agentGuid, @scriptId, @execScriptTime, @runCount, @logLevel, @execPeriod, @actionAdmin
									FROM machChecks WHERE sessionAdminId = @adminId
								)";
			var cmd = new SqlCommand(qry);

			// Same period rule as ScheduleScript: null or out of Int32 range means one day.
			int secs = SECONDS_IN_A_DAY;
			if (execPeriod != null)
			{
				try { secs = Convert.ToInt32(execPeriod.Value.TotalSeconds); }
				catch
				{
				} //out of Int32 range: keep the default of one day
			}

			cmd.Parameters.AddRange(new[]
			{
				new SqlParameter("scriptId", scriptId),
				new SqlParameter("execScriptTime", execScriptTime),
				new SqlParameter("runCount", runCount ?? 1),
				new SqlParameter("logLevel", logLevel ?? 0),
				new SqlParameter("execPeriod", secs),
				new SqlParameter("actionAdmin", actionAdmin.Name),
				new SqlParameter("adminId", actionAdmin.ID)
			});

			GenericClient.ExecuteNonQuery(cmd);
		}

		/// <summary>
		/// Reschedule a script assignment
		/// </summary>
		/// <param name="scriptId">Script ID</param>
		/// <param name="agentGuid">Machine GUID</param>
		/// <param name="newTime">New time to execute script</param>
		/// <returns></returns>
		public static int RescheduleScript(long scriptId, string agentGuid, DateTime newTime)
		{
			var cmd = new SqlCommand(@"UPDATE scriptAssignment SET execScriptTime = @execScriptTime WHERE
					scriptId = @scriptId AND agentGuid = @agentGuid");

			cmd.Parameters.AddRange(new[]
			{
				new SqlParameter("scriptId", scriptId),
				new SqlParameter("agentGuid", agentGuid),
				new SqlParameter("execScriptTime", newTime)
			});
			// Number of rows updated; 0 when the agent has no assignment of this script.
			return GenericClient.ExecuteNonQuery(cmd);
		}

		/// <summary>
		/// Reschedule a script assignment
		/// </summary>
		/// <param name="scriptAssignmentId">Script assignment ID</param>
		/// <param name="newTime">New time to execute script</param>
		/// <returns></returns>
		public static int RescheduleScriptById(long scriptAssignmentId, DateTime newTime)
		{
			var cmd = new SqlCommand(@"UPDATE scriptAssignment SET execScriptTime = @execScriptTime
				  WHERE id = @scriptAssignmentId");
			cmd.Parameters.AddRange(new[]
			{
				new SqlParameter("scriptAssignmentId", scriptAssignmentId),
				new SqlParameter("execScriptTime", newTime)
			});
			// Number of rows updated; 0 when no row has this id.
			return GenericClient.ExecuteNonQuery(cmd);
		}

		/// <summary>
		/// Cancel pending (start time in future with repeats or in the past) script execution
		/// </summary>
		/// <param name="scriptId">Script ID</param>
		/// <param name="agentGuid">Machine GUID</param>
		public static void CancelScript(long scriptId, string agentGuid)
		{
			// Removes every assignment of the script on this agent, whatever its time or repeat
			// state.
			var cmd = new SqlCommand(@"DELETE FROM scriptAssignment WHERE
					scriptId = @scriptId AND agentGuid = @agentGuid");

			cmd.Parameters.AddRange(new[]
			{
				new SqlParameter("scriptId", scriptId),
				new SqlParameter("agentGuid", agentGuid)
			});

			GenericClient.ExecuteNonQuery(cmd);
		}

		/// <summary>
		/// Schedule a script on KServer
		/// </summary>
		/// <param name="scriptId">Script ID</param>
		/// <param name="execScriptTime">When the script will be run</param>
		public static void ScheduleScriptOnKServer(long scriptId, DateTime execScriptTime)
		{
			// The KServer is addressed as an agent through its GUID, so all ScheduleScript
			// defaults apply.
			ScheduleScript(scriptId, KServerGuid.Value, execScriptTime);
		}

		/// <summary>
		/// Schedule a script on KServer
		/// </summary>
		/// <param name="scriptId">Script ID</param>
		/// <param name="execScriptTime">When the script will be run</param>
		/// <param name="runCount">How many times the script should run</param>
		/// <param name="logLevel">Log level for actions</param>
		/// <param name="execPeriod">How often the script should be run</param>
		public static void ScheduleScriptOnKServer(long scriptId, DateTime execScriptTime,
			int? runCount, int? logLevel, TimeSpan? execPeriod)
		{
			ScheduleScript(scriptId, KServerGuid.Value, execScriptTime, runCount, logLevel, execPeriod);
		}

		/// <summary>
		/// Reschedule a script assignment
		/// </summary>
		/// <param name="scriptId">Script ID</param>
		/// <param name="newTime">New time to execute script</param>
		/// <returns></returns>
		public static int RescheduleScriptOnKServer(long scriptId, DateTime newTime)
		{
			return RescheduleScript(scriptId, KServerGuid.Value, newTime);
		}
	}
}
