/*
 * Queues an install or an uninstall of online backup for the agents picked in the machine list.
 * The request's HTTP method picks the branch, and a non-empty "_method" value overrides it. Both
 * branches first fill MachChecks from selectAll and exceptList. Each then returns two operators:
 * the first writes installState to solmezaAgentSettings, and the second adds a row to
 * solmezaInstallQueue only for agents whose row holds the state the first one writes. The first
 * operator's callback writes a config log entry.
 */
using System;
using System.Collections.Generic;
using System.Web;

using Pridavex.SB.VSAInterop.Admin;
using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Scheduler;
using Valtania.DB.SQL;
using Pridavex.Utility.Globalization;
using Pridavex.SB.VSAInterop.Log;
using static Pridavex.SB.VSAInterop.Security.FunctionAccess;

namespace SOLMEZA.WebLib.Install
{
	/// <summary>
	/// It must determine what machines are marked in MachChecks, and queue
	/// requests to perform the requested install or uninstall operations on the
	/// agents.
	/// </summary>
	[CoverageExcludeAttribute]
	public class InstallRemove : MachineListOperatorHandler
	{
		protected override MachineListOperator[] MakeOperators( bool selectAll, string exceptList, HttpContextBase context )
		{
			// process on whether this is an install or uninstall
			// request based on which button was pressed
			string method = context.Request.HttpMethod;

			// handle ASP.NET MVC 'magic' routes that work around browser 
			// limitations by passing a special code
			if (!string.IsNullOrEmpty( context.Request[ "_method" ] )) 
			{
				// Any non-empty value wins. For example, a POST carrying _method=DELETE takes the
				// uninstall branch.
				method = context.Request[ "_method" ];
			}

			
			// Filled before either branch because the cancel and schedule calls below act on the
			// agents in MachChecks.
			Pridavex.SB.VSAInterop.MachineList.FilteredTableGenerator.SetupMachChecksTable( selectAll, exceptList );

			// Only the exact upper-case "DELETE" selects uninstall. Every other method, including
			// "delete" or PUT, takes the install branch.
			if (method == "DELETE")
			{
				// cancel any outstanding Hermes tasks
				HermesScheduler.CancelHermesEndpointForAgentsInMachChecksTable( "Recurring Online Backup" );
				// Two endpoints are cancelled, one per backup name.
				HermesScheduler.CancelHermesEndpointForAgentsInMachChecksTable( "Manual Online Backup" );

				return new MachineListOperator[] {
					new UpdateMachinesOperator( selectAll, exceptList )
					{ 
						// Uses the update operator, not the insert-or-update operator used for
						// installs, and marks the rows Uninstalling. The queue operator below then
						// matches on that state.
						TableToChange = "solmezaAgentSettings",
						ColumnsToSet = new Dictionary<string, object>()
						{
							{ "installState", SolmezaAgentSettings.InstallState.Uninstalling.ToString() }
						},
						PostOperationCallback = LogUninstalls
					},

					new InsertOrUpdateMachinesOperator( selectAll, exceptList )
					{
						TableToChange = "solmezaInstallQueue",
						ColumnsToSet = new Dictionary<string, object>()
						{
							{ "action", "Uninstall" }
						},
						AdditionalWhereClauseOnSelect = "{0}agentGuid IN (SELECT agentGuid FROM solmezaAgentSettings WHERE installState = 'Uninstalling')"
					}
				};
			}
			else
			{
				// upgradeSolmeza's operating systems are whitelisted
				AdminInfo adminInfo = AdminInfo.GetLoggedInAdminInfo();
				const int upgradeSolmezaScriptId = 1165;
				// Local server time, so the script is scheduled to run right away.
				var scheduledTime = DateTime.Now;

				// Scheduled for every agent in MachChecks. The OS and Installed filters further
				// down limit only the database rows.
				ClassicScheduler.ScheduleScriptForAgentsInMachChecks(
					upgradeSolmezaScriptId,
					scheduledTime,
					adminInfo );


				return new MachineListOperator[] {
				
					new InsertOrUpdateMachinesOperator( selectAll, exceptList )
					{ 
						// Sets Installing and generates a new awsSessionKey in SQL: a 36-character
						// NEWID with its four hyphens removed leaves 32 characters. Agents not on
						// the listed OS types, or already Installed, are skipped, so an Installed
						// agent keeps its key.
						TableToChange = "solmezaAgentSettings",
						ColumnsToSet = new Dictionary<string, object>()
						{
							{ "installState", SolmezaAgentSettings.InstallState.Installing.ToString() }
						},
						ColumnsToSetViaExecution = new Dictionary<string, string>()
						{
							{ "awsSessionKey", "(REPLACE(CONVERT(NVARCHAR(36), NEWID()), '-', ''))" }
						},
						AdditionalWhereClauseOnSelect = @"
							{0}agentGuid IN (SELECT agentGuid FROM userIpInfo WHERE osType IN ('Mac OS X', 'XP', '2003', 'Vista', '2008', '7'))
								AND
							{0}agentGuid NOT IN (SELECT agentGuid FROM solmezaAgentSettings WHERE installState = 'Installed')
						",
						PostOperationCallback = LogInstalls
					},

					new InsertOrUpdateMachinesOperator( selectAll, exceptList )
					{
						TableToChange = "solmezaInstallQueue",
						ColumnsToSet = new Dictionary<string, object>()
						{
							{ "action", "Install" }
						},
						AdditionalWhereClauseOnSelect = "{0}agentGuid IN (SELECT agentGuid FROM solmezaAgentSettings WHERE installState = 'Installing')"
					}
				};
			}
		}

		/// <summary>
		/// Tab and function used for this handler's access check.
		/// </summary>
		protected override TabId TabId { get { return TabId.Backup; } }
		protected override FunctionId FunctionId { get { return FunctionId.Backup_Active_Management; } }

		/// <summary>
		/// The result flag is ignored. One message is written for the agents in the filtered table.
		/// </summary>
		protected void LogInstalls( bool result, string filteredTableName )
		{
			// The name comes from the admin logged in for this request.
			string logEntry = Xlate.Format( "Admin {0} installed online backup.", AdminInfo.GetLoggedInAdminInfo().Name );
			LogAction( logEntry, filteredTableName );
		}

		protected void LogUninstalls( bool result, string filteredTableName )
		{
			string logEntry = Xlate.Format( "Admin {0} uninstalled online backup.", AdminInfo.GetLoggedInAdminInfo().Name );
			LogAction( logEntry, filteredTableName );
		}

		protected void LogAction( string entry, string filteredTableName )
		{
			ConfigLog.AddEntriesFromFilteredTable( entry, DateTime.Now, filteredTableName, false );
		}
	}

}
