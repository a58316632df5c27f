using Pridavex.SB.VSAInterop.Admin;
using Valtania.DB.SQL;

namespace Pridavex.SB.VSAInterop.Scheduler
{
	public static partial class HermesScheduler
	{
		private const string c_agentsInMachChecks = " AND agentGuid IN (SELECT agentGuid FROM machChecks WHERE sessionAdminId = @adminId)";

		/// <summary>
		/// Cancels the Hermes events known by rowDesc (e.g. "Recurring Online Backup") of the agents in the session admin's machChecks rows.
		/// </summary>
		public static void CancelHermesEndpointForAgentsInMachChecksTable(string rowDesc)
		{
			SQLParams p = new SQLParams { { "rowDesc", rowDesc }, { "adminId", AdminInfo.GetLoggedInAdminInfo().ID } };
			// Only the logged-in admin's machChecks agents are affected, not every agent using
			// this rowDesc.
			RemoveFromHermes("SELECT id FROM orgCalendarSchedule WHERE rowDesc = @rowDesc" + c_agentsInMachChecks, p);
		}

		/// <summary>
		/// Cancels agent procedure scriptId on the agents in the session admin's machChecks rows: its Hermes events and its pending scriptAssignment rows.
		/// </summary>
		public static void CancelScriptForAgentsInMachChecksTable(long scriptId)
		{
			SQLParams p = new SQLParams { { "scriptId", scriptId }, { "adminId", AdminInfo.GetLoggedInAdminInfo().ID } };
			RemoveFromHermes("SELECT id FROM orgCalendarSchedule WHERE scriptId = @scriptId" + c_agentsInMachChecks, p);
			// Runs after the Hermes removal, with the same agent filter and the same parameters.
			SQLClientExecute.NonQueryOperation("DELETE FROM scriptAssignment WHERE scriptId = @scriptId" + c_agentsInMachChecks, p);
		}
	}
}
