using System;
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.MachineList;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.Utility.Globalization;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SOLMEZA.WebLib.Schedule
{
    /// <summary>
    /// Sets profileGuid in solmezaProfileAssignment for the selected machines and writes a log
    /// entry for them.
    /// </summary>
    public class AssignProfileOperator : InsertOrUpdateMachinesOperator
	{
		private Guid m_profileGuid;

		public AssignProfileOperator(bool shouldSelectAll, string exceptionList, Guid profileGuid) : base(shouldSelectAll, exceptionList)
		{
			m_profileGuid                        = profileGuid;
			// Machines whose install state is not 'Installed' are never selected. {0} is left in
			// place for the base operator.
			AdditionalWhereClauseOnSelect        = @"
				{0}agentGuid IN (SELECT agentGuid FROM solmezaAgentSettings WHERE installState = 'Installed')
				";

			this.PostOperationCallback = LogAssigningProfiles;
		}

		private void LogAssigningProfiles(bool result, string filteredMachineTable)
		{
			MachChecksFilter.FilterMachinesThatArentInstalled( filteredMachineTable, false );
			string adminName           = AdminInfo.GetLoggedInAdminInfo().Name;
			// The profile name is looked up once and reused in every machine's entry.
			string entry = Xlate.Format(
				"Admin {0} assigned backup profile '{1}' to this machine.",
				adminName,
				SQLClientExecute.ScalarOperation<string>( @"	SELECT
															name
														FROM
															solmezaProfile
														WHERE
															guid = @guid
													", new SQLParams { {"guid", m_profileGuid} })
			);
			Pridavex.SB.VSAInterop.Log.ConfigLog.AddEntriesFromFilteredTable(
				entry,
				DateTime.Now,
				filteredMachineTable
			);
		}

		#region MachineListOperator

		public override string TableToChange {
		    get { return "solmezaProfileAssignment"; }
		}

		public override Dictionary<string, object> ColumnsToSet {
		    get {
                return new Dictionary<string, object> {
		                                                  { "profileGuid", m_profileGuid },
		                                              };
			}
		}

		#endregion

		/// <summary>
		/// Removes rows from the filtered table whose osType is outside the listed values. Machines
		/// with no userIpInfo row stay, because the inner join leaves them out of the subquery.
		/// </summary>
		protected override void FurtherFilterTable( string filteredMachineTable )
		{
			try
			{
				// only allow this operator to affect the selected Mac or Windows 7 machines.
				string sqlCmdText =
					string.Format( @"	DELETE FROM {0}
										WHERE agentGuid IN (
											SELECT
												ip.agentGuid
											FROM
												userIpInfo ip
												INNER JOIN
												{0} fmt
												ON ip.agentGuid = fmt.agentGuid
											WHERE
												ip.osType NOT IN ('XP', '2003', 'Vista', '2008', '7', 'Mac OS X')
										)"
								 , filteredMachineTable
								  );

				SQLCommand command = new SQLCommand( sqlCmdText );
				SQLClientExecute.NonQueryOperation( command );
			}
			catch( SQLClientExecuteException e )
			{
				// Both catches wrap the exception the same way, so callers only ever see
				// FurtherFilterTableError.
				throw new FurtherFilterTableError( "FurtherFilterTable() Failed", e );
			}
			catch( Exception e )
			{
				throw new FurtherFilterTableError( "FurtherFilterTable() Failed", e );
			}
		}
	}
}
