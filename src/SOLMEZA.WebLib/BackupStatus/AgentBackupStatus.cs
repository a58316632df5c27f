/*
 * Builds a hashtable describing one agent's backup state for JSON replies. GetStatus starts from
 * InitResponse's defaults and fills the in-progress fields from the agent's solmezaProgress row.
 * AddStatusCounts then adds totals from solmezaHistory, and AddNextRuntimeInfo adds the earliest
 * scheduled online backup from the scheduler view. Both helpers read and write the same hashtable
 * and rely on keys GetStatus has already set, so they must run after the response is initialized.
 * An exception in the queries or helpers is reported as success=false with its message rather than
 * thrown.
 */
using System;
using System.Collections;
using System.Data;
using Valtania.DB.SQL;
using Valtania.Diagnostics;
using Valtania;
using Pridavex.Utility.Globalization;

namespace SOLMEZA.WebLib.BackupStatus
{
    /// <summary>
    /// Dependent on the existence of a solmezaProgress table
    /// </summary>
    public static class AgentBackupStatus
    {
        
        /// <summary>
        /// Get completion % and other information of in-process Solmeza backup operation for an agent (if found).
        /// Queries a supporting table created by a Solmeza procedure that tracks real time status of Solmeza backup operations
        /// </summary>
        public static Hashtable GetStatus(string agentGuid, int timeZoneOffset)
        {
            Contract.Assert(!string.IsNullOrEmpty(agentGuid), "Invalid agentGuid");

            // Every default key is present from the start, so the JSON keeps its shape whether or
            // not a backup is running, and the helpers' non-empty assertion holds.
            Hashtable response = InitResponse();

            try
            {
                const string SQL = @"SELECT solmeza.agentGuid, solmeza.profileGuid, solmeza.jobType, solmeza.startTime,
                                        solmeza.currentDataTransferredBytes, solmeza.percentComplete, solmeza.lastUpdated, solmeza.startType, solmeza.numberOfFiles, 
                                        solmeza.numberOfFilesTransferred, solmeza.guestAgentGuid, solmeza.currentFilePath, solmeza.secondsRemaining, 
                                        solmeza.bytesRemaining, solmeza.filesRemaining, solmeza.totalDataBytes, solmeza.processInstance
                                        FROM         solmezaProgress solmeza
                                        WHERE     (agentGuid = @agentGuid)";

                var queryParams = new SQLParams();
                queryParams.Add("agentGuid", Xlate.Translate(agentGuid, true));

                DataTable inProgress = SQLClientExecute.FillOperation(SQL, queryParams);

                // Zero rows means no job is running and one row is the running job; more than one
                // is reported as success=false. The counts and next run time are added in all
                // three cases.
                if (inProgress.Rows.Count == 0)
                {
                    response["success"] = true;
                    response["agentGuid"] = agentGuid;
                    response["inProcess"] = false;
                }
                else if (inProgress.Rows.Count == 1)
                {
                    DataRow row = inProgress.Rows[0];

                    response["success"] = true;
                    response["agentGuid"] = agentGuid;
                    response["inProcess"] = true;
                    // Set here to the running job's start time, but AddNextRuntimeInfo later
                    // overwrites this key with the earliest scheduled run, or with an empty string
                    // if none exists.
                    response["nextBackupScheduled"] = row["startTime"].To<DateTime>();
                    response["profileGuid"] = row["profileGuid"];
                    response["jobType"] = row["jobType"].To<string>();
                    response["startTime"] = row["startTime"].To<DateTime>();
                    response["currentDataTransferredBytes"] = row["currentDataTransferredBytes"].To<long>();
                    response["percentComplete"] = row["percentComplete"].To<int>();
                    response["lastUpdated"] = row["lastUpdated"].To<DateTime>();
                    response["startType"] = row["startType"].To<string>();
                    response["numberOfFiles"] = row["numberOfFiles"].To<long>();
                    response["numberOfFilesTransferred"] = row["numberOfFilesTransferred"].To<long>();
                    response["guestAgentGuid"] = row["guestAgentGuid"].To<string>();
                    response["currentFilePath"] = row["currentFilePath"].To<string>();
                    response["secondsRemaining"] = row["secondsRemaining"].To<long>();
                    response["bytesRemaining"] = row["bytesRemaining"].To<long>();
                    response["filesRemaining"] = row["filesRemaining"].To<long>();
                    response["totalDataBytes"] = row["totalDataBytes"].To<long>();
                    response["processInstance"] = row["processInstance"].To<string>();
                    // Zeroed so AddStatusCounts can add to them. On the no-row path these keys are
                    // absent, and Convert.ToInt32 of the missing (null) value also yields 0 there.
                    response["skipped"] = 0;
                    response["completed"] = 0;
                    response["completedWithExceptions"] = 0;
                }
                else
                {
                    response["success"] = false;
                    response["msg"] = Xlate.Translate("Unable to retrieve backup status information");
                }

                AddStatusCounts(response, agentGuid);
                // Runs after inProcess is settled, because AddNextRuntimeInfo fills jobType from
                // the schedule only when no job is running.
                AddNextRuntimeInfo(response, Xlate.Translate(agentGuid, true), timeZoneOffset);
            }
            catch (Exception ex)
            {
                response["success"] = false;
                response["msg"] = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Adds the earliest pending online backup run for the agent to the response, adjusted by
        /// the given minute offset.
        /// </summary>
        private static void AddNextRuntimeInfo(Hashtable response, string agentGuid, int tzOffset)
        {
            Contract.Assert(!string.IsNullOrEmpty(agentGuid), "Invalid agentGuid");
            Contract.Assert(response != null && response.Count > 0, "response not properly initialized");

            // tzMinOffset is subtracted in minutes, so with an offset of 300 a nextRunTime of
            // 15:00 is returned as 10:00. Only recurring and manual online backup rows with a run
            // time are kept, and they are ordered so the first row is the earliest.
            const string SQL = @"select rowDesc AS rowDesc,  DATEADD(minute, -1 * @tzMinOffset, nextRunTime) AS backupNextRunTime, ISNULL(DATEDIFF(MINUTE, nextRunTime, CURRENT_TIMESTAMP), -1) AS backupPastDue 
                            from Hermes.vScriptEventStatusRN 
                            where agentGuid = @agentGuid 
                                AND rowDesc IN ('Recurring Online Backup', 'Manual Online Backup')
                                AND nextRunTime IS NOT NULL
                                ORDER BY nextRunTime";

            var parms = new SQLParams();
            parms.Add("agentGuid", Xlate.Translate(agentGuid, true));
            parms.Add("tzMinOffset", tzOffset);
            DataTable dt = SQLClientExecute.FillOperation(SQL, parms);

            // With no scheduled run the key becomes an empty string, which also replaces the start
            // time GetStatus stored for a running job.
            if (dt.Rows.Count == 0)
            {
                response["nextBackupScheduled"] = string.Empty;
                return;
            }

            DataRow row = dt.Rows[0];
            response["nextBackupScheduled"] = row["backupNextRunTime"].To<DateTime>();
            // The cast needs a bool under inProcess, which InitResponse sets and GetStatus
            // updates. jobType takes the schedule row's description, for example "Recurring Online
            // Backup", only when no job is running, so a running job keeps its own type.
            if (!((bool)response["inProcess"]))
            {
                response["jobType"] = row["rowDesc"].To<string>();
            }
        }

        /// <summary>
        /// Tallies the agent's history rows into completed, completedWithExceptions and skipped
        /// counts in the response.
        /// </summary>
        private static void AddStatusCounts(Hashtable response, string agentGuid)
        {
            Contract.Assert(!string.IsNullOrEmpty(agentGuid), "Invalid agentGuid");
            Contract.Assert(response != null && response.Count > 0, "response not properly initialized");

            // Grouping by status and exceptionCount gives one count per pair, so Success rows with
            // different exception counts arrive as separate rows.
            const string SQL = @"SELECT status,
										COUNT(status) AS count,
										exceptionCount
									FROM
										solmezaHistory
									WHERE
										agentGuid = @agentGuid										
									GROUP BY status, exceptionCount
								";

            var parms = new SQLParams();
            parms.Add("agentGuid", agentGuid);
            DataTable dt = SQLClientExecute.FillOperation(SQL, parms);

            int completedWithExceptions = 0;

            foreach (DataRow row in dt.Rows)
            {
                // Example rows (Success, 0 exceptions, count 5), (Success, 2, 1), (Success, 3, 2),
                // (Failed, 0, 1) and (Skipped, 0, 1) give completed 5, completedWithExceptions 3
                // and skipped 2. Success with exceptions is checked first so it is not also
                // counted as completed.
                if (Convert.ToInt32(row["exceptionCount"]) > 0 && Convert.ToString(row["status"]) == "Success")
                {
                    completedWithExceptions += Convert.ToInt32(row["count"]);
                    continue;
                }

                switch (Convert.ToString(row["status"]))
                {
                    case "Failed":
                    // Failed and Skipped share one counter. Any other status, such as Cancelled,
                    // is not counted at all.
                    case "Skipped":
                        response["skipped"] = Convert.ToInt32(response["skipped"]) + Convert.ToInt32(row["count"]);
                        break;
                    case "Success":
                        response["completed"] = Convert.ToInt32(response["completed"]) + Convert.ToInt32(row["count"]);
                        break;
                }
            }

            // Assigned rather than added, since the whole total for this agent was accumulated
            // locally in this call.
            response["completedWithExceptions"] = completedWithExceptions;
        }

        /// <summary>
        /// Unknown values default to empty strings, and GetStatus replaces only the fields it has
        /// data for. The skipped and completed counters are not among these keys.
        /// </summary>
        private static Hashtable InitResponse()
        {
            return new Hashtable
                {
                    { "success", false },
                    { "agentGuid", string.Empty },
                    { "inProcess", false },
                    { "nextBackupScheduled", string.Empty },
                    { "profileGuid", string.Empty },
                    { "jobType", string.Empty },
                    { "startTime", string.Empty },
                    { "currentDataTransferredBytes", string.Empty },
                    { "percentComplete", string.Empty },
                    { "lastUpdated", string.Empty },
                    { "startType", string.Empty },
                    { "numberOfFiles", string.Empty },
                    { "numberOfFilesTransferred", string.Empty },
                    { "guestAgentGuid", string.Empty },
                    { "currentFilePath", string.Empty },
                    { "secondsRemaining", string.Empty },
                    { "bytesRemaining", string.Empty },
                    { "filesRemaining", string.Empty },
                    { "totalDataBytes", string.Empty },
                    { "processInstance", string.Empty },
                    { "backupsCompleted", string.Empty },
                    { "backupsCompletedWithExceptions", string.Empty },
                    { "backupsSkipped", string.Empty },
                    { "msg", string.Empty }
                };
        }
    }
}
