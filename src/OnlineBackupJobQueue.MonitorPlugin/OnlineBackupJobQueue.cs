/*
 * Polls a job queue table, reads every queued row together with one in-progress job type for the
 * same agent, and either skips or dispatches each row. Every row read is then deleted. To dispatch
 * a job, it gets a billing session key, records a progress entry and schedules a run-now agent
 * script whose variables carry that key and the progress id. If scheduling fails, CleanUpOnFailure
 * removes the progress entry. Skipped and failed rows are written to history and raised as alerts.
 * If posting an alert fails, that failure goes to SolmezaAlert.HandleAlertFailure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using Valtania.DB.SQL;
using SOLMEZA.WebLib;
using BackupStatus = SOLMEZA.WebLib.BackupStatus;
using SOLMEZA.WebLib.Alerts;
using SOLMEZA.WebLib.Billing;
using SOLMEZA.WebLib.Scripts;
using Pridavex.Commons.Utility.ConnectionString;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.AgentProcedure;
using AgentProcedure = Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.Alert;
using Pridavex.SB.VSAInterop.DBData;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.Scheduler;
using Newtonsoft.Json;
using OnlineBackupMonitorPluginInterfaces;
using Pridavex.Utility;

namespace OnlineBackupJobQueue.MonitorPlugin 
{
    [Serializable]
    public class OnlineBackupJobQueue : IOnlineBackupRecurringTaskPlugin 
    {
        /// <summary>
        /// One minute (60,000 ms). Used when the interval setting is missing or reads as zero.
        /// </summary>
        protected internal const int c_defaultJobQueueIntervalMsecs = 1000*60;
        /// <summary>
        /// 172,800 seconds. Passed as the billing session timeout for scheduled backups only.
        /// </summary>
        public const int  m_twoDaysInSeconds = 60*60*24*2;
        /// <summary>
        /// Zero means the interval has not been read yet. The getter fills it on first use.
        /// </summary>
        protected internal int m_jobQueueScanIntervalMsecs;
        /// <summary>
        /// Session timeout for manual backups, restores and deletes. It goes in the same parameter
        /// that scheduled backups fill with two days in seconds.
        /// </summary>
        protected internal int m_defaultKPLSTimeout = 4;

        public int PollIntervalMsecs 
        {
            get 
            {
                if (m_jobQueueScanIntervalMsecs == 0) 
                {
                    // Convert.ToInt32 turns a missing setting (null) into 0, which falls back to
                    // the default below. A non-numeric value throws FormatException. A configured
                    // 0 cannot be told apart from a missing setting.
                    m_jobQueueScanIntervalMsecs = Convert.ToInt32(ConfigurationManager.AppSettings["jobQueueScanIntervalMsecs"]);
                    // the default value if configuration cannot be read
                    if (m_jobQueueScanIntervalMsecs == 0) 
                    {
                        m_jobQueueScanIntervalMsecs = c_defaultJobQueueIntervalMsecs;
                    }
                }
                return m_jobQueueScanIntervalMsecs;    
            }
        }
        #region Nested type: Failed
        /// <summary>
        /// Thrown by Run when queue processing fails while the queue table exists.
        /// </summary>
        [Serializable]
        [CoverageExcludeAttribute]
        public class Failed : Exception 
        {
            public Failed(string msg)
                : base(msg) 
            {
            }
        }
        #endregion
        #region IOnlineBackupRecurringTaskPlugin Members

        /// <summary>
        /// Needs no setup; the event log argument is ignored.
        /// </summary>
        public void Setup(EventLog log) {}

        // called at the PollIntervalMsecs interval
        public void Run(ManualResetEvent cancelEvent) 
        {
            try 
            {
                // The subquery yields the jobType of one progress row for the same agent, or NULL
                // when none exists. With no ORDER BY, which row it picks among several is not
                // fixed.
                string sql = @"
					SELECT
						id,
						agentGuid,
						action,
						startType,
						adminId,
						sessionId,
						scriptVariables,
						(
							SELECT TOP 1 inProgress.jobType
							FROM solmezaProgress AS inProgress
							WHERE kjq.agentGuid = inProgress.agentGuid
						) AS somethingInProgress
					FROM
						solmezaJobQueue AS kjq";
                // Holds the quoted id of every row read, whatever its outcome. Rows are deleted in
                // one statement after the reader finishes.
                List<string> jobQueuesToRemoveFromQueue = new List<string>();
				SQLClientExecute.ReaderOperation(sql, row => 
				{
					string id = Convert.ToString(row["id"]);
					string agentGuid = Convert.ToString(row["agentGuid"]);
					string action = Convert.ToString(row["action"]);
					string startType = Convert.ToString(row["startType"]);
					long adminId = Convert.ToInt64(row["adminId"]);
					long sessionId = Convert.ToInt64(row["sessionId"]);
					object scriptVariablesObject = row["scriptVariables"];
					// Convert.ToString turns DBNull into an empty string, so "nothing in progress"
					// is tested with IsNullOrEmpty below.
					string somethingInProgress = Convert.ToString(row["somethingInProgress"]);

					Trace.TraceInformation("Processing {0} for {1} (row {2})", action, agentGuid, id);
					// Preset so the catch block can still log NONE/Other if parsing fails
					// part-way.
					JobType jobType = JobType.NONE;
					StartType sType = StartType.Other;
					try 
					{
						// Enum.Parse is case-sensitive and throws on unknown names. The row then
						// goes through HandleFailure and is still deleted.
						jobType = (JobType)Enum.Parse(typeof(JobType), action);
						sType = (StartType)Enum.Parse(typeof(StartType), startType);
						List<AgentProcedure.ScriptPrompt.Variable> additionalVariables = null;
						// A NULL scriptVariables column leaves the list null. Each handler then
						// substitutes an empty list.
						if (scriptVariablesObject != DBNull.Value) 
						{
							// deserialize to native C# object
							additionalVariables = JsonConvert.DeserializeObject<List<AgentProcedure.ScriptPrompt.Variable>>(Convert.ToString(scriptVariablesObject));
						}

						AdminInfo admin = AdminInfo.GetAdminInfoById((int)adminId);

						// If there's already something in progress for this agent, then skip this job & log it.
						bool skipJob = !string.IsNullOrEmpty(somethingInProgress);
						// A queued Restore, LocalBackup or Delete may run beside an in-progress
						// VaultBackup; any other pairing is skipped. Example: a Restore queued
						// during a VaultBackup runs, while a VaultBackup queued during a Restore
						// is skipped. An in-progress value that is not a JobType name throws into
						// the catch below.
						if (!string.IsNullOrEmpty(somethingInProgress))
						{
							JobType currentJob = (JobType)Enum.Parse(typeof(JobType), somethingInProgress);
							if (jobType == JobType.Restore || jobType == JobType.LocalBackup)
							{
								if (currentJob == JobType.VaultBackup)
								{
									skipJob = false;
								}
							}
							else if (jobType == JobType.Delete && currentJob == JobType.VaultBackup)
							{
								skipJob = false;
							}
							else 
							{
								skipJob = true;
							}
						}

						if (skipJob) 
						{
							// The profile guid is only looked up to label the skipped-history row.
							Guid? profileGuid = GetProfileGuid(agentGuid);
							HandleProcessSkipped(agentGuid, sType, jobType, somethingInProgress, profileGuid);
						}
						else 
						{
							// LocalBackup is never skipped beside a VaultBackup, but it has no
							// branch here. It ends in the warning below, and its row is still
							// deleted.
							if (jobType == JobType.VaultBackup) 
							{
								Guid? profileGuid = GetProfileGuid(agentGuid);
								HandleBackup(agentGuid, sType, profileGuid, admin, sessionId, additionalVariables);
							}
							else if (jobType == JobType.Restore) 
							{
								HandleRestore(agentGuid, sType, admin, sessionId, additionalVariables);
							}
							else if (jobType == JobType.Delete) 
							{
								HandleDelete(agentGuid, sType, admin, sessionId, additionalVariables);
							}
							else 
							{
								Trace.TraceWarning(string.Format("Tried to perform unknown action {0} on {1}", jobType.ToString(), agentGuid));
							}
						}
						Trace.TraceInformation("Processed {0} for {1} (row {2})", jobType.ToString(), agentGuid, id);
					}
					catch (Exception ex) 
					{
						// Logs the error and records it through HandleFailure. If that also
						// throws, it is only traced, so the loop continues and the row is still
						// queued for deletion.
						Trace.TraceError("Failed to {0} on {1} (row {2}); {3}", jobType.ToString(), agentGuid, id, ex.ToString());
						try 
						{
							HandleFailure(agentGuid, jobType, sType, ex);
						}
						catch (Exception innerEx) 
						{
							Trace.TraceError("Failed to mark {0} as failed on {1} (row {2}) too; {3}", jobType.ToString(), agentGuid, id, innerEx.ToString());
						}
					}
					// in all cases we will remove this Job Queue element from it's intermediary table
					jobQueuesToRemoveFromQueue.Add("'" + (id ?? string.Empty).Replace("'", "''") + "'");
				});

                // delete all processed jobs from the job queue
				if (jobQueuesToRemoveFromQueue.Count > 0)
				{
					// If the reader or this delete throws, none of the collected rows are deleted.
					// They are then read again on the next poll.
					SQLClientExecute.NonQueryOperation(string.Format("DELETE FROM solmezaJobQueue WHERE id IN ({0})", string.Join(",", jobQueuesToRemoveFromQueue.ToArray())));
				}
			} 
			catch (Exception ex) 
			{
                // check for if the table exists, something the scripting engine has a big problem with
                if (!SchemaQuery.DoesTableExist("solmezaJobQueue")) return;
                // A missing queue table makes Run return quietly. Any other error is traced and
                // replaced by Failed, whose message does not carry the original exception.
                Trace.WriteLine(string.Format("Caught in OnlineBackupInstallQueue: {0}", ex.ToString()));
                throw new Failed("Failed during processing of OnlineBackupInstallQueue");
            }
        }

        /// <summary>
        /// Save returns the new entry's id, which handlers pass to the script as processInstance.
        /// While the entry exists, the Run query reports this agent as busy, and conflicting rows
        /// are skipped.
        /// </summary>
        protected Guid AddProgressEntry(string agentGuid, JobType jobType, StartType startType, Guid? profileGuid) 
        {
            var progRecord = new SolmezaProgress {
                AgentGuid = agentGuid,
                JobType = jobType,
                StartType = startType,
                ProfileGuid = profileGuid
            };
            return progRecord.Save();
        }
        /// <summary>
        /// Returns false, with an empty key, only when the billing service reports AccountExpired.
        /// Any other exception propagates to Run's per-row catch, which records it through
        /// HandleFailure.
        /// </summary>
        protected bool ShouldScheduleJob(string agentGuid, int sessionTimeout, out string billingSessionKey) 
        {
            bool isExpired = false;
            try 
            {
                billingSessionKey = BillingService.Instance.GetEncryptedAgentSessionKey(agentGuid, sessionTimeout);
            }
            catch (BillingService.AccountExpired) 
            {
                billingSessionKey = string.Empty;
                isExpired = true;
            }
            return !isExpired;
        }
        protected void HandleBackup(string agentGuid, StartType startType, Guid? profileGuid, AdminInfo admin, long sessionId, List<AgentProcedure.ScriptPrompt.Variable> additionalVariables) 
        {
            // Scheduled backups get a two-day session key; other start types use the default
            // timeout.
            int timeout = startType == StartType.Scheduled ? m_twoDaysInSeconds : m_defaultKPLSTimeout;
            string billingSessionKey;
            bool shouldSchedule = ShouldScheduleJob(agentGuid, timeout, out billingSessionKey);
            if (shouldSchedule) 
            {
                // The progress entry is written before scheduling so CleanUpOnFailure can find and
                // remove it if scheduling throws.
                Guid id = AddProgressEntry(agentGuid, JobType.VaultBackup, startType, profileGuid);

                try 
                {
                    // The key, profile guid and progress id are appended to the caller's
                    // deserialized list itself. Two queued variables become five script variables.
                    // Both a null and an empty profile guid end up as an empty string.
                    List<AgentProcedure.ScriptPrompt.Variable> vars = additionalVariables ?? new List<AgentProcedure.ScriptPrompt.Variable>();
                    vars.AddRange(new[] 
					{
						new AgentProcedure.ScriptPrompt.Variable {
							Name = "billingSessionKey",
							Value = billingSessionKey
						},
						new AgentProcedure.ScriptPrompt.Variable {
							Name = "profileGuid",
							Value = profileGuid == Guid.Empty ? string.Empty : profileGuid.ToString()
						},
						new AgentProcedure.ScriptPrompt.Variable {
							Name = "processInstance",
							Value = id.ToString()
						}
					});
                    // Creates a run-now event for the backup script, binds it to the agent, admin
                    // and session, and persists it with SaveSchedule.
                    IScheduledEvent sched = SchedulerFactory.Instance.CreateRunNowScript((long)StaticScriptIds.SOLMEZABackup);
                    sched.AssignToAgent(agentGuid);
                    sched.Admin = admin;
                    sched.SessionId = sessionId;
                    sched.Variables = vars;
                    sched.SaveSchedule();
                }
                catch (Exception ex) 
                {
                    // Not rethrown. The row counts as processed and is deleted; the failure is
                    // recorded only by CleanUpOnFailure.
                    Trace.TraceInformation("Caught an exception while trying to schedule a backup: {0}", ex.ToString());
                    CleanUpOnFailure(agentGuid, JobType.VaultBackup, startType, profileGuid);
                }
            }
        }
        protected void HandleProcessSkipped(string agentGuid, StartType startType, JobType jobType, string somethingInProgress, Guid? profileGuid) 
        {
            // The skip is recorded with equal start and end times, zero bytes and a Skipped
            // status. Both action names are stored in the error details as JSON.
            SolmezaHistory hist = new SolmezaHistory 
			{
				AgentGuid = agentGuid,
				ProfileGuid = profileGuid,
				StartType = startType,
				StartTime = DateTime.UtcNow,
				EndTime = DateTime.UtcNow,
				TimeoutTime = null,
				TotalDataTransferredBytes = 0,
				Status = BackupStatus.Status.Skipped.DBEntry,
				JobType = jobType,
				Errors = new List<SolmezaError>() 
				{
					new SolmezaError
					{
						Name = "SomethingAlreadyRunning",
						Details = JsonConvert.SerializeObject(new Hashtable {
						{"new_action", jobType.ToString()},
						{"existing_action", somethingInProgress}
					})
					}
				}
			};
            hist.Save();
            // The alert text fills the same two placeholders with the same values stored in the
            // history error.
            string msg = BackupStatus.Status.GetSomethingAlreadyRunningErrorMessage();
            msg = msg.Replace("{new_action}", jobType.ToString());
            msg = msg.Replace("{existing_action}", somethingInProgress);
            try 
            {
                // Copies the utility connection string into the unqualified ConnectionFactory
                // before the alert is built and posted.
                ConnectionFactory.ConnectionString = Pridavex.Utility.ConnectionString.ConnectionFactory.ConnectionString;
                Alert alert = new BackupSkippedAlert(agentGuid, hist.Id, msg);
                alert.Post();
            }
            catch (Exception ex) 
            {
                // A failed alert does not undo the saved history row. It is logged to the dynamic
                // debug log and passed to SolmezaAlert.HandleAlertFailure.
                DynamicDebugLogType logValue = Params.LogKPLSAccessInSOLMEZA;
                DynamicDebugLog.Log(logValue, string.Format("An Exception happened in HandleProcessSkipped while scheduling the alert: {0}", ex.ToString()), "SOLMEZA");
                SolmezaAlert.HandleAlertFailure(agentGuid, jobType, startType, ex);
            }
        }
        protected void HandleRestore(string agentGuid, StartType startType, AdminInfo admin, long sessionId, List<AgentProcedure.ScriptPrompt.Variable> additionalVariables) 
        {
            // Only manual restores are handled. Other start types are traced and dropped without
            // history or progress, and the row is still deleted.
            if (startType != StartType.Manual) 
            {
                Trace.TraceError(string.Format("Attempting to run a non-manual ({1}) Restore on {0}, which is not supported", agentGuid, startType));
                return;
            }
            List<AgentProcedure.ScriptPrompt.Variable> vars = additionalVariables ?? new List<AgentProcedure.ScriptPrompt.Variable>();
            // Billing defaults to the agent running the restore.
            string billingClientId = agentGuid;
            AgentProcedure.ScriptPrompt.Variable cmd = new AgentProcedure.ScriptPrompt.Variable();
            cmd.Name = "restoreAgentGuid";
            // BinarySearch uses Variable's default comparison, so the lookup relies on the list
            // being ordered by it. A negative result keeps the agent's own guid. Example:
            // restoring agent B's data onto agent A bills B, while progress and the script belong
            // to A.
            int valuePosition = vars.BinarySearch(cmd);
            if (valuePosition >= 0) billingClientId = vars[valuePosition].Value;
            string billingSessionKey;
            bool shouldSchedule = ShouldScheduleJob(billingClientId, m_defaultKPLSTimeout, out billingSessionKey);
            if (shouldSchedule) 
            {
                // Progress is keyed to the agent that runs the script, with no profile.
                Guid id = AddProgressEntry(agentGuid, JobType.Restore, startType, null);
                // actually do the thing
                try 
                {
                    vars.AddRange(new[] 
					{
						new AgentProcedure.ScriptPrompt.Variable {
							Name = "billingSessionKey",
							Value = billingSessionKey
						},
						new AgentProcedure.ScriptPrompt.Variable {
							Name = "processInstance",
							Value = id.ToString()
						}
					});
                    IScheduledEvent sched = SchedulerFactory.Instance.CreateRunNowScript((long)StaticScriptIds.SOLMEZARestore);
                    sched.AssignToAgent(agentGuid);
                    sched.Admin = admin;
                    sched.SessionId = sessionId;
                    sched.Variables = vars;
                    sched.SaveSchedule();
                }
                catch (Exception ex) 
                {
                    Trace.TraceInformation("Caught an exception while trying to schedule a restore: {0}", ex.ToString());
                    CleanUpOnFailure(agentGuid, JobType.Restore, startType, null);
                }
            }
        }
        protected void HandleDelete(string agentGuid, StartType startType, AdminInfo admin, long sessionId, List<AgentProcedure.ScriptPrompt.Variable> additionalVariables) 
        {
            // Same manual-only rule as restores. Billing and progress both use the target agent
            // itself.
            if (startType != StartType.Manual) 
            {
                Trace.TraceError(string.Format("Attempting to run a non-manual ({1}) Delete on {0}, which is not supported", agentGuid, startType));
                return;
            }
            List<AgentProcedure.ScriptPrompt.Variable> vars = additionalVariables ?? new List<AgentProcedure.ScriptPrompt.Variable>();
            string billingSessionKey;
            bool shouldSchedule = ShouldScheduleJob(agentGuid, m_defaultKPLSTimeout, out billingSessionKey);
            if (shouldSchedule) 
            {
                Guid id = AddProgressEntry(agentGuid, JobType.Delete, startType, null);
                // actually do the thing
                try 
                {
                    vars.AddRange(new[] 
					{
						new AgentProcedure.ScriptPrompt.Variable {
							Name = "billingSessionKey",
							Value = billingSessionKey
						},
						new AgentProcedure.ScriptPrompt.Variable {
							Name = "processInstance",
							Value = id.ToString()
						}
					});
                    IScheduledEvent sched = SchedulerFactory.Instance.CreateRunNowScript((long)StaticScriptIds.SOLMEZADeleteFileBackup);
                    sched.AssignToAgent(agentGuid);
                    sched.Admin = admin;
                    sched.SessionId = sessionId;
                    sched.Variables = vars;
                    sched.SaveSchedule();
                }
                catch (Exception ex) 
                {
                    Trace.TraceInformation("Caught an exception while trying to schedule a delete: {0}", ex.ToString());
                    CleanUpOnFailure(agentGuid, JobType.Delete, startType, null);
                }
            }
        }

        /// <summary>
        /// Every per-row exception is recorded under the same error name, whatever its actual
        /// cause. The full exception goes into the details, and only its Message goes into the
        /// alert. GetProfileGuid here can throw too, which Run catches separately.
        /// </summary>
        protected void HandleFailure(string agentGuid, JobType action, StartType startType, Exception errors) 
        {
            SolmezaHistory hist = new SolmezaHistory 
			{
				AgentGuid = agentGuid,
				ProfileGuid = GetProfileGuid(agentGuid),
				JobType = action,
				StartType = startType,
				StartTime = DateTime.UtcNow,
				EndTime = DateTime.UtcNow,
				TimeoutTime = DateTime.MinValue,
				TotalDataTransferredBytes = 0,
				Status = BackupStatus.Status.Failed.DBEntry,
				Errors = new List<SolmezaError>() {
					new SolmezaError {
						Name = "FailedToContactBillingServer",
						Details = JsonConvert.SerializeObject(new Hashtable {{"msg", errors.ToString()}})
					}
				}
			};
            hist.Save();

            try 
            {
                // BackupSkippedAlert is currently designed to post any message, so this is a fine place to reuse that
                ConnectionFactory.ConnectionString = Pridavex.Utility.ConnectionString.ConnectionFactory.ConnectionString;
                Alert alert = new BackupSkippedAlert(agentGuid, hist.Id, errors.Message);
                alert.Post();
            }
            catch (Exception ex) 
            {
                DynamicDebugLogType logValue = Params.LogKPLSAccessInSOLMEZA;
                DynamicDebugLog.Log(logValue, string.Format("An Exception happen in HandleFailure while processing the alert: {0}", ex.ToString()), "SOLMEZA");
                SolmezaAlert.HandleAlertFailure(agentGuid, action, startType, ex);
            }
        }
        /// <summary>
        /// Records an alert-posting failure as a Failed history row without posting any alert. The
        /// handlers in this class call SolmezaAlert.HandleAlertFailure, not this method.
        /// </summary>
        protected void HandleAlertFailure(string agentGuid, JobType action, StartType startType, Exception errors) 
        {
            SolmezaHistory hist = new SolmezaHistory {
                AgentGuid = agentGuid,
                ProfileGuid = GetProfileGuid(agentGuid),
                JobType = action,
                StartType = startType,
                StartTime = DateTime.UtcNow,
                EndTime = DateTime.UtcNow,
                TimeoutTime = DateTime.MinValue,
                TotalDataTransferredBytes = 0,
                Status = BackupStatus.Status.Failed.DBEntry,
                Errors = new List<SolmezaError>() {
                    new SolmezaError {
                        Name = "ProblemPostingAlert",
                        Details = JsonConvert.SerializeObject(new Hashtable {{"msg", errors.ToString()}})
                    }
                }
            };
            hist.Save();
        }
        protected Guid? GetProfileGuid(string agentGuid) 
        {
            // Returns the profile assigned to the agent, which may be null.
            return SolmezaProfileAssignment.Load(agentGuid).AssignedProfileGuid;
        }

        protected void CleanUpOnFailure(string agentGuid, JobType jobType, StartType startType, Guid? profileGuid) 
        {
            // Acts only if a progress entry exists for the agent. Deleting it by agent guid stops
            // later queue rows for this agent from being skipped against a job that was never
            // scheduled.
            if (SolmezaProgress.IsRunning(agentGuid)) 
            {
                // WHY? because something has gone horribly wrong on our end, something that's likely caught by development rather than as a result of running and must be fixed and released.
                SolmezaProgress.DeleteEntry(agentGuid);

                // Recorded as Skipped with the job type in the error details. If no progress entry
                // exists, nothing is recorded.
                SolmezaHistory hist = new SolmezaHistory 
				{
					AgentGuid = agentGuid,
					ProfileGuid = profileGuid,
					StartType = startType,
					StartTime = DateTime.UtcNow,
					EndTime = DateTime.UtcNow,
					TimeoutTime = null,
					TotalDataTransferredBytes = 0,
					Status = BackupStatus.Status.Skipped.DBEntry,
					JobType = jobType,
					Errors = new List<SolmezaError>() 
					{
						new SolmezaError
						{
							Name = "ProblemSchedulingAgentScript",
							Details = JsonConvert.SerializeObject(new Hashtable {
							{"jobType", jobType.ToString()}
						})
						}
					}
				};
                hist.Save();
            }
        }
        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void TearDown() 
        {
            
        }
        #endregion
    }
}
