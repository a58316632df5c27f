/*
 * Serves JSON lists of agent machines for one slice of a backup-status pie chart. ProcessRequest
 * checks dashboard access, then passes the request's filterBy value to GetStatusPieDetails. That
 * method picks one of five SQL templates, builds a per-request filtered agent table in tempdb,
 * fills the template with that table's name, and reads one StatusPieDetail per machine with a
 * nonzero count. The temporary table is dropped in a finally block whether or not the query
 * succeeds. Failures reach the client as success false with a message rather than as an HTTP
 * error.
 */
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Security;
using SOLMEZA.WebLib.VSAInteropWrapper;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SOLMEZA.WebLib.BackupStatus
{
	internal class StatusPieDetails : IHttpHandler
	{
		public void ProcessRequest(HttpContext context)
		{
			int vsaSessionId = VSASession.GetSessionId();

			// The dashboard access check comes first, ahead of any query or response output.
			FunctionAccess.EndCurrentResponseIfUserCannotAccess(vsaSessionId, FunctionAccess.TabId.Monitor, FunctionAccess.FunctionId.Monitor_Dashboard);

			Hashtable jsonResponse = new Hashtable();

			try
			{
				// success is set before the call, so it must be overwritten on failure; when
				// GetStatusPieDetails throws, machines is never assigned and the response carries
				// only success false and msg.
				jsonResponse["success"] = true;
				jsonResponse["machines"] = GetStatusPieDetails(context.Request["filterBy"]);
			}
			catch (Exception err)
			{
				jsonResponse["success"] = false;
				// Wrapped failures carry the generic text "GetStatusPieDetails() Failed", and
				// their inner exception is not sent; an unknown filterBy instead yields a message
				// naming the value.
				jsonResponse["msg"] = err.Message;
			}

			context.Response.ContentType = "application/json";
			context.Response.Write(JsonConvert.SerializeObject(jsonResponse));
		}

		/// <summary>
		/// False tells ASP.NET not to reuse this handler instance across requests.
		/// </summary>
		public bool IsReusable
		{
			get
			{
				return false;
			}
		}

		internal List<StatusPieDetail> GetStatusPieDetailsWrapper(string filterBy)
		{
			try
			{
				return GetStatusPieDetails(filterBy);
			}
			catch (GetStatusPieDetailsError err)
			{
				throw err;
			}
		}

		/// <summary>
		/// An unknown filterBy throws before the try below, so in that case no temporary table is
		/// created or dropped.
		/// </summary>
		private List<StatusPieDetail> GetStatusPieDetails(string filterBy)
		{
			string query = "";

			if (filterBy == "unscheduled")
			{
				string unscheduledBackupDescriptionsArray
					= String.Join
					(
						",",
						new string[]
						{
							String.Format("'{0}'", "Manual Online Backup"),
							String.Format("'{0}'", "Recurring Online Backup")
						}
					);

				// Formatting happens in two stages: this Format puts 'Manual Online
				// Backup','Recurring Online Backup' into IN ({0}) and turns the escaped {{0}} into
				// {0}, which the later table-name Format fills; the other templates hold only {0}
				// and are formatted once.
				query = String.Format(c_queryForUnscheduled, unscheduledBackupDescriptionsArray);
			}
			else if (filterBy == "inProgress")
			{
				query = c_queryForInProgress;
			}
			else if (filterBy == "complete")
			{
				query = c_queryForStatusComplete;
			}
			else if (filterBy == "completedWithExceptions")
			{
				query = c_queryForStatusCompleteWithExceptions;
			}
			else if (filterBy == "skipped")
			{
				query = c_queryForStatusSkipped;
			}
			else
			{
				throw new GetStatusPieDetailsError
					(String.Format("GetStatusPieDetails() called with unknown filterBy: {0}", filterBy));
			}

			List<StatusPieDetail> machines = new List<StatusPieDetail>();
			SQLParams sqlParams;

			// generate a filtered table so we don't need to explicitly limit to the
			// agents in this scope. Otherwise we would need additional joins and would
			// have to deal with ambiguous table names
			String filteredTableName
				= String.Format
				(
					"tempdb.dbo.solmeza_status_pie_details{0}",
					System.Guid.NewGuid().ToString("N")
				);

			try
			{
				// The table's agent scope comes from the default pager options, not from anything
				// in the request.
				VSAInteropFactory.FilteredTableGeneratorInstance.GenerateFilteredTable
				(
					VSAInteropFactory.PagerOptionsInstance.GetDefaultPagerOptions(),
					filteredTableName
				);

				// The GUID in "N" format is 32 hex digits without hyphens, so each call works
				// against its own table name, such as solmeza_status_pie_details followed by those
				// digits.
				query = String.Format(query, filteredTableName);

				sqlParams = new SQLParams();
				// @timeFilter is a look-back in minutes used by the three history queries: with
				// 60, a run counts when its endTime or timeoutTime falls within the last hour of
				// UTC time.
				sqlParams.Add("timeFilter", SolmezaAdminSettings.GetTimeFilterFromRequest());

				SQLClientExecute.ReaderOperation
				(
					query,
					sqlParams,
					(DataRow row) =>
					{
						int count = Convert.ToInt32(row["count"]);

						// Rows with a zero count are left out of the result.
						if (count > 0)
						{
							string machineName = Convert.ToString(row["displayName"]);
							// Only repeats are shown: a count of 3 gives "(3)", a count of 1 gives
							// an empty string.
							string machineText = (count > 1) ? (String.Format("({0})", count)) : ("");
							string agentGuid = Convert.ToString(row["agentGuidStr"]);
							string icon = VSAInteropFactory.AgentIconInstance.BuildIcon(agentGuid);

							machines.Add
							(
								new StatusPieDetail
								{
									Name = machineName,
									Count = machineText,
									Icon = icon
								}
							);
						}
					}
				);
			}
			catch (Exception err)
			{
				// Failures from table generation, querying or row handling are all rewrapped here,
				// keeping the original as the inner exception.
				throw new GetStatusPieDetailsError("GetStatusPieDetails() Failed", err);
			}
			finally
			{
				// Runs on success and failure alike, including when GenerateFilteredTable itself
				// threw.
				VSAInteropFactory.FilteredTableGeneratorInstance.DropTable(filteredTableName);
			}

			return machines;
		}

		/// <summary>
		/// Counts progress rows whose lastUpdated differs from startTime; the LEFT JOIN keeps rows
		/// with no matching label, which then group under null name columns.
		/// </summary>
		private static readonly string c_queryForInProgress = @"
			SELECT
				aLbl.displayName, 
				aLbl.agentGuidStr,
				COUNT(kp.agentGuid) AS count
			FROM
				solmezaProgress kp
				LEFT OUTER JOIN vAgentLabel aLbl 
					ON kp.agentGuid = aLbl.agentGuid
			WHERE
				kp.startTime != kp.lastUpdated
					AND
				kp.agentGuid IN (SELECT agentGuid FROM {0})
			GROUP BY aLbl.displayName, aLbl.agentGuidStr
			ORDER BY aLbl.displayName";

		/// <summary>
		/// Installed agents in scope that have no manual or recurring online backup event with a
		/// non-null nextRunTime.
		/// </summary>
		private static readonly string c_queryForUnscheduled = @"
			SELECT
				aLbl.displayName,
				aLbl.agentGuidStr,
				COUNT(kas.agentGuid) AS count
			FROM
				{{0}} ft
				INNER JOIN solmezaAgentSettings kas
					ON kas.agentGuid = ft.agentGuid
						AND kas.installState = 'Installed'
						AND
						kas.agentGuid NOT IN 
							(SELECT agentGuid from Hermes.vScriptEventStatusRN vs 
								WHERE vs.rowDesc IN ({0})
								AND vs.nextRunTime IS NOT NULL)
				INNER JOIN vAgentLabel aLbl 
					ON ft.agentGuid = aLbl.agentGuid
			GROUP BY aLbl.displayName, aLbl.agentGuidStr
			ORDER BY aLbl.displayName";

		/// <summary>
		/// Skipped and Failed runs are counted together in this slice.
		/// </summary>
		private static readonly string c_queryForStatusSkipped = @"
			SELECT 
				aLbl.displayName, 
				aLbl.agentGuidStr, 
				COUNT(status) as count
			FROM solmezaHistory kh
				LEFT OUTER JOIN vAgentLabel aLbl ON kh.agentGuid = aLbl.agentGuid
				INNER JOIN solmezaAgentSettings kas
					ON kh.agentGuid = kas.agentGuid
					AND kas.installState = 'Installed'
			WHERE
					kh.agentGuid IN (SELECT agentGuid FROM {0})
				AND
					( endTime >= DATEADD(MINUTE, -1 * @timeFilter, GETUTCDATE())
						OR
					timeoutTime >= DATEADD(MINUTE, -1 * @timeFilter, GETUTCDATE()) )
				AND  
					( status = 'Skipped' OR status = 'Failed' )

			GROUP BY aLbl.displayName, aLbl.agentGuidStr
			ORDER BY aLbl.displayName";

		/// <summary>
		/// Success with zero exceptions; the next query differs only by exceptionCount &gt; 0, so
		/// each successful run falls into exactly one of the two.
		/// </summary>
		private static readonly string c_queryForStatusComplete = @"
			SELECT 
				aLbl.displayName, 
				aLbl.agentGuidStr, 
				COUNT(status) as count
			FROM solmezaHistory kh
				LEFT OUTER JOIN vAgentLabel aLbl ON kh.agentGuid = aLbl.agentGuid
				INNER JOIN solmezaAgentSettings kas
					ON kh.agentGuid = kas.agentGuid
					AND kas.installState = 'Installed'
			WHERE
					kh.agentGuid IN (SELECT agentGuid FROM {0})
				AND
					( endTime >= DATEADD(MINUTE, -1 * @timeFilter, GETUTCDATE())
						OR
					timeoutTime >= DATEADD(MINUTE, -1 * @timeFilter, GETUTCDATE()) )
				AND  
					status = 'Success'
				AND
					exceptionCount = 0
			GROUP BY aLbl.displayName, aLbl.agentGuidStr
			ORDER BY aLbl.displayName";

		private static readonly string c_queryForStatusCompleteWithExceptions = @"
			SELECT 
				aLbl.displayName, 
				aLbl.agentGuidStr, 
				COUNT(status) as count
			FROM solmezaHistory kh
				LEFT OUTER JOIN vAgentLabel aLbl ON kh.agentGuid = aLbl.agentGuid
				INNER JOIN solmezaAgentSettings kas
					ON kh.agentGuid = kas.agentGuid
					AND kas.installState = 'Installed'
			WHERE
					kh.agentGuid IN (SELECT agentGuid FROM {0})
				AND
					( endTime >= DATEADD(MINUTE, -1 * @timeFilter, GETUTCDATE())
						OR
					timeoutTime >= DATEADD(MINUTE, -1 * @timeFilter, GETUTCDATE()) )
				AND  
					status = 'Success'
				AND
					exceptionCount > 0
			GROUP BY aLbl.displayName, aLbl.agentGuidStr
			ORDER BY aLbl.displayName";
	}
}
