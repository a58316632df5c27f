/*
 * Builds the request behind a per-agent backup status listing, extending the machine listing with
 * backup progress, queue and settings columns. The constructor sets two fragment lists: a smaller
 * pager set and a full set whose progress fragment left-joins progress and queued-backup rows. It
 * also registers two per-row handlers. Both handlers look up the agent by the agentGuidStr value
 * in the row's JSON. They then query backup history and write extra fields into that JSON,
 * wrapping any failure in ModifyDataError.
 */
namespace SOLMEZA.WebLib.BackupStatus
{
	using Valtania.DB.SQL;
	using Pridavex.SB.VSAInterop.Admin;
	using Pridavex.SB.VSAInterop.MachineList;
	using Newtonsoft.Json.Linq;
	using System;
	using System.Collections.Generic;
	using System.Data;

	/// <summary>
	/// Represents the backup status details request
	/// </summary>
	public class BackupStatusDetails : MachineListing
	{
		#region Properties
		private int m_timeFilter;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new Backup Status Details Request.
		/// </summary>
		/// <param name="timeFilter">The time filter in minutes.</param>
		public BackupStatusDetails(int timeFilter)
		{
			// Runs before the fragments are built, because the select list reads the cdpEnabled
			// column through the agent settings alias.
			SolmezaAgentSettings.CreateCDPEnabledColumnIfNecessary();
			this.m_timeFilter = timeFilter;
			// The pager list holds only the standard and installed fragments; the OS, next-run,
			// progress and queue fragments appear only in SqlFragments below.
			this.PagerSqlFragments = new List<SqlFragment>()
			{
				new MachineListing.StandardSqlFragment(),
				new SolmezaInstalledFragment()
			};

			this.SqlFragments = new List<SqlFragment>()
			{
				new Pridavex.SB.VSAInterop.MachineList.MachineListing.StandardSqlFragment(),
				new SolmezaInstalledFragment(),
				new Pridavex.SB.VSAInterop.MachineList.MachineListing.OSSqlFragment(),
				new SOLMEZA.WebLib.Schedule.NextRunTimeFragment(SOLMEZA.WebLib.Schedule.NextRunTimeFragment.EventType.Backup),
				new SqlFragment()
				{
					Params = new SQLParams { { "timeZoneOffsetFromUTC", AdminInfo.GetLoggedInAdminInfo().TimeZoneOffsetFromUTC } },
					SelectClause = String.Format(@"
						DATEADD(MINUTE, -1 * @timeZoneOffsetFromUTC, kp.startTime) AS currentStartTime,
						DATEADD(MINUTE, -1 * @timeZoneOffsetFromUTC, kp.lastUpdated) AS lastUpdated,
						DATEADD(MINUTE, -1 * @timeZoneOffsetFromUTC, kjq.timeQueued) AS currentQueuedTime,
						kp.jobType,
						kp.percentComplete,
						kp.currentFilePath,
						kp.secondsRemaining,
						kp.bytesRemaining,
						kp.numberOfFilesTransferred,
						kp.numberOfFiles,
						kp.totalDataBytes,
						{0}.cdpEnabled
					", SolmezaInstalledFragment.SolmezaAgentSettingsAlias),
					JoinClauseBuilder = new Converter<string, string>(delegate(string baseTableAlias)
					{
						// Left outer joins keep agents that have no progress row or no queued
						// backup, with those columns null. The queue join matches only rows whose
						// action is 'Backup'.
						return
							String.Format(@"
							LEFT OUTER JOIN solmezaProgress kp
								ON {0}.agentGuid = kp.agentGuid
							LEFT OUTER JOIN solmezaJobQueue kjq
								ON {0}.agentGuid = kjq.agentGuid
								AND kjq.action = 'Backup'
							", baseTableAlias);
					})
				}
			};

			// Both handlers share the same signature and expect data to already carry
			// agentGuidStr.
			this.MixinRow += new Mixin(AddLastSuccessfulBackup);
			this.MixinRow += new Mixin(AddStatusCounts);
		}
		#endregion

		#region Methods
		public bool AddLastSuccessfulBackup(JObject data, DataRow row, Dictionary<String, Object> requestCache)
		{
			try
			{
				String agentGuid = data.Value<String>("agentGuidStr");

				// TOP (1) with endTime descending picks the latest successful backup. When there
				// is none, lastSuccessfulBackup is not added to data.
				const String SQL = @"SELECT     TOP (1) endTime as lastSuccessfulBackup
                            FROM         solmezaHistory
                            WHERE     (agentGuid = @agentGuid) AND (jobType = 'Backup') AND (status = 'Success')
                            ORDER BY endTime DESC";

				DataTable dt = SQLClientExecute.FillOperation(SQL, new SQLParams { { "agentGuid", agentGuid } });

				if (dt.Rows != null && dt.Rows.Count == 1)
				{
					data["lastSuccessfulBackup"] = Convert.ToDateTime(dt.Rows[0]["lastSuccessfulBackup"]);
				}

				return true;

			}
			catch (SQLClientExecuteException e)
			{
				throw new ModifyDataError("AddLastSuccessfulBackup() Failed", e);
			}
			catch (Exception e)
			{
				throw new ModifyDataError("AddLastSuccessfulBackup() Failed", e);
			}
		}

		public bool AddStatusCounts(JObject data, DataRow row, Dictionary<String, Object> requestCache)
		{
			try
			{
				String agentGuid = data.Value<String>("agentGuidStr");

				// Rows are grouped by status and exceptionCount, so one status can come back in
				// several rows; the loop below adds them up.
				const String SQL = @"	SELECT
										status,
										COUNT(status) AS count,
										exceptionCount
									FROM
										solmezaHistory
									WHERE
										agentGuid = @agentGuid
											AND
										( endTime >= DATEADD(MINUTE, -1 * @timeFilter, GETUTCDATE())
											OR
										  timeoutTime >= DATEADD(MINUTE, -1 * @timeFilter, GETUTCDATE()) )
									GROUP BY status, exceptionCount
								";

				DataTable dt = SQLClientExecute.FillOperation(SQL, new SQLParams { { "agentGuid", agentGuid }, { "timeFilter", m_timeFilter } });

				int completedWithExceptionsCount = 0;

				foreach (DataRow tableRow in dt.Rows)
				{
					// Successful runs with exceptions go to a separate count. For example,
					// Success/0 exceptions/3 runs plus Success/2 exceptions/1 run yields Success 3
					// and CompletedWithExceptions 1.
					if (Convert.ToInt32(tableRow["exceptionCount"]) > 0 &&
						Convert.ToString(tableRow["status"]) == Status.Success.DBEntry)
					{
						completedWithExceptionsCount += Convert.ToInt32(tableRow["count"]);
					}
					else
					{
						// Uses the status text itself as the JSON key and adds this row's count to
						// any value already stored under that key.
						data[Convert.ToString(tableRow["status"])] = data.Value<int>(Convert.ToString(tableRow["status"])) + Convert.ToInt32(tableRow["count"]);
					}
				}

				// Always written, even as 0, so the field is present for every agent.
				data["CompletedWithExceptions"] = completedWithExceptionsCount;

				return true;
			}
			catch (SQLClientExecuteException e)
			{
				throw new ModifyDataError("AddStatusCounts() Failed", e);
			}
			catch (Exception e)
			{
				throw new ModifyDataError("AddStatusCounts() Failed", e);
			}
		}

		#endregion
	}
}
