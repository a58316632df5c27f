/*
 * Shrinks a working machine table so that only agents meeting an online backup condition stay.
 * Each public filter picks a removal condition, and Filter builds and runs one DELETE followed by
 * SELECT @@ROWCOUNT. Unless told otherwise, the DELETE only touches rows whose sessionAdminId is
 * the logged-in admin, so other admins' rows in the same table are kept.
 */
using Pridavex.SB.VSAInterop.Admin;
using Valtania.DB.SQL;

namespace SOLMEZA.WebLib.Schedule
{
	/// <summary>
	///		Narrows a filtered machine table (by default machChecks, the session admin's rows) to the agents an
	///		online backup operation applies to. Each filter deletes the other agents' rows and returns how many it removed.
	/// </summary>
	public static class MachChecksFilter
	{
		private const string c_machChecks = "machChecks";

		public static int FilterMachinesWithoutAProfile()
		{
			return Filter( c_machChecks, true, "agentGuid NOT IN (SELECT agentGuid FROM solmezaProfileAssignment)" );
		}

		public static int FilterMachinesWithCDP()
		{
			// The subquery reads cdpEnabled, so that column must exist before the statement runs.
			SolmezaAgentSettings.CreateCDPEnabledColumnIfNecessary();
			return Filter( c_machChecks, true, "agentGuid IN (SELECT agentGuid FROM solmezaAgentSettings WHERE cdpEnabled = 1)" );
		}

		public static int FilterMachinesWithoutCDP()
		{
			SolmezaAgentSettings.CreateCDPEnabledColumnIfNecessary();
			return Filter( c_machChecks, true, "agentGuid NOT IN (SELECT agentGuid FROM solmezaAgentSettings WHERE cdpEnabled = 1)" );
		}

		public static int FilterMachinesThatArentInstalled()
		{
			return FilterMachinesThatArentInstalled( c_machChecks, true );
		}

		public static int FilterMachinesThatArentInstalled( string filteredTable, bool needSessionAdmin )
		{
			// The Installed value's text is written into the statement as a quoted literal; it is
			// not sent as a parameter.
			return Filter( filteredTable, needSessionAdmin, string.Format( "agentGuid NOT IN (SELECT agentGuid FROM solmezaAgentSettings WHERE installState = '{0}')", SolmezaAgentSettings.InstallState.Installed ) );
		}

		private static int Filter( string filteredTable, bool needSessionAdmin, string removeCondition )
		{
			// For example, FilterMachinesWithoutAProfile gives "DELETE FROM machChecks WHERE
			// agentGuid NOT IN (SELECT agentGuid FROM solmezaProfileAssignment) AND sessionAdminId
			// = @adminId; SELECT @@ROWCOUNT".
			string sql = string.Format( "DELETE FROM {0} WHERE {1}{2}; SELECT @@ROWCOUNT", filteredTable, removeCondition,
				needSessionAdmin ? " AND sessionAdminId = @adminId" : "" );
			// With no admin restriction, no parameters are passed at all.
			SQLParams p = needSessionAdmin ? new SQLParams { { "adminId", AdminInfo.GetLoggedInAdminInfo().ID } } : null;
			return SQLClientExecute.ScalarOperation<int>( sql, p );
		}
	}
}
