/*
 * Drains a database queue of per-agent Install and Uninstall requests on a recurring schedule. Run
 * reads the queued rows and sends each to HandleInstall or HandleUninstall, which call the billing
 * service and then record a pending install state. If a handler throws, HandleFailure records a
 * failed state and writes the error to the agent's log. Each row processed is then deleted in one
 * statement, whatever its outcome. PollIntervalMsecs reads its interval from app settings once and
 * falls back to 60 seconds.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Threading;

using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.DBData;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.Utility.Globalization;
using SOLMEZA.WebLib;
using SOLMEZA.WebLib.Billing;

namespace OnlineBackupInstallQueue.MonitorPlugin
{
	[Serializable]
	public class OnlineBackupInstallQueue : OnlineBackupMonitorPluginInterfaces.IOnlineBackupRecurringTaskPlugin
	{
		protected internal const int c_defaultInstallQueueIntervalMsecs = 60 * 1000;
		protected internal int m_installQueueScanIntervalMsecs = 0;
		#region IOnlineBackupRecurringTaskPlugin Members

		public int PollIntervalMsecs {
			get {
				// Zero means the setting has not been read yet, so the value is cached after the
				// first call. A missing setting converts to 0 and gets the default. A non-numeric
				// one makes Convert.ToInt32 throw.
				if (m_installQueueScanIntervalMsecs == 0)
				{
					m_installQueueScanIntervalMsecs = Convert.ToInt32(ConfigurationManager.AppSettings["installQueueScanIntervalMsecs"]);
					if (m_installQueueScanIntervalMsecs == 0)  // If still zero, then value wasn't specified
					{
						m_installQueueScanIntervalMsecs = c_defaultInstallQueueIntervalMsecs;
					}
				}
				return m_installQueueScanIntervalMsecs;
			}
		}

		public void Setup(EventLog log)
		{
			// Do nothing
		}
   
		/// <summary>
		/// cancelEvent is not checked, so a scan runs to completion once started.
		/// </summary>
		public void Run(ManualResetEvent cancelEvent)
		{
			try
			{
				string query = @"
					SELECT
						agentGuid,
						action
					FROM
						solmezaInstallQueue";

				// Pairs are collected during the read so that the deletion runs only after the
				// reader has finished, as a single statement.
				List<KeyValuePair<string, string>> entriesToRemoveFromQueue = new List<KeyValuePair<string, string>>();

				SQLClientExecute.ReaderOperation(query, (DataRow row) =>
				{
					string agentGuid = Convert.ToString(row["agentGuid"]);
					string action = Convert.ToString(row["action"]);

					Trace.TraceInformation(string.Format("Processing {0} for {1}", action, agentGuid));

					try
					{
						if (action == "Install")
						{
							HandleInstall(agentGuid);
						}
						else if (action == "Uninstall")
						{
							HandleUninstall(agentGuid);
						}
						else
						{
							Trace.TraceWarning(string.Format("Tried to perform unknown action {0} on {1}", action, agentGuid));
						}
					}
					catch (Exception e)
					{
						Trace.TraceError(string.Format("Failed to {0} on {1}; {2}", action, agentGuid, e.ToString()));

						try
						{
							// Kept in its own try so that a failure to record the failure does not
							// stop the remaining rows.
							HandleFailure(agentGuid, action, e);
						}
						catch (Exception eNested)
						{
							Trace.TraceError(string.Format("Failed to mark {0} as failed on {1} too; {2}", action, agentGuid, eNested.ToString()));
						}
					}

					// The pair is added after success, failure and unknown actions alike, so no
					// row stays queued for a retry on the next poll.
					entriesToRemoveFromQueue.Add(new KeyValuePair<string, string>(agentGuid, action));
				});  // SQLClientExecute.ReaderOperation(query, (DataRow row) => ...

				if (entriesToRemoveFromQueue.Count > 0)
				{
					// For example, agent abc with action Install becomes (agentGuid = 'abc' AND
					// action = 'Install'). Single quotes are doubled to keep each value inside its
					// literal.
					List<string> entryConditions = entriesToRemoveFromQueue.ConvertAll(entry => "(agentGuid = '" + (entry.Key ?? string.Empty).Replace("'", "''") + "' AND action = '" + (entry.Value ?? string.Empty).Replace("'", "''") + "')");
					SQLClientExecute.NonQueryOperation(string.Format("DELETE FROM solmezaInstallQueue WHERE {0}", string.Join(" OR ", entryConditions.ToArray())));
				}
			}
			catch (Exception error)
			{
				// Any exception from the read or the delete lands here. If the table does not
				// exist yet, it is ignored.
				if (!SchemaQuery.DoesTableExist("solmezaInstallQueue"))
				{
					// If the setup code hasn't yet been run, ignore the missing table
					return;
				}
				Trace.WriteLine(string.Format("Caught in OnlineBackupInstallQueue: {0}", error.ToString()));
				// The caught error goes only to the trace; the thrown exception carries a fixed
				// message.
				throw new Failed("Failed during processing of OnlineBackupInstallQueue");
			}
		}  // public void Run(ManualResetEvent cancelEvent)

		protected void HandleInstall(string agentGuid)
		{
			BillingService.Instance.Install(agentGuid);

			// Only set status to PendingActivation after the billing service install is successful (otherwise there'll be no record of the failure)
			SolmezaAgentSettings.Update(agentGuid, SolmezaAgentSettings.InstallState.PendingActivation);
		}

		protected void HandleUninstall(string agentGuid)
		{
			BillingService.Instance.Uninstall(agentGuid);

			// Only set status to PendingDeactivation after the billing service uninstall is successful (otherwise there'll be no record of the failure)
			SolmezaAgentSettings.Update(agentGuid, SolmezaAgentSettings.InstallState.PendingDeactivation);
		}

		/// <summary>
		/// An unknown action only gets a warning, but it still gets an agent log entry below.
		/// </summary>
		protected void HandleFailure(string agentGuid, string action, Exception failure)
		{
			// Mark as failed
			if (action == "Install")
			{
				SolmezaAgentSettings.Update(agentGuid, SolmezaAgentSettings.InstallState.InstallFailed);
			}
			else if (action == "Uninstall")
			{
				SolmezaAgentSettings.Update(agentGuid, SolmezaAgentSettings.InstallState.DeactivationFailed);
			}
			else
			{
				Trace.TraceWarning(string.Format("Tried to mark unknown action {0} as failed on {1}", action, agentGuid));
			}

			// Add to agent's log
			AgentLog agentLog = new AgentLog();

			// The full exception text, including its stack trace, is written to the agent's log.
			agentLog.AddEntry(agentGuid, Xlate.Format("Failed to {0} the Online Backup client due to the following error: {1}", action, failure.ToString()));
		}

		public void TearDown()
		{
			// Do nothing
		}

		#endregion

		[Serializable]
		[CoverageExcludeAttribute]
		public class Failed : Exception
		{
			public Failed(String msg) :
				base(msg)
			{
			}
		}
	}
}
