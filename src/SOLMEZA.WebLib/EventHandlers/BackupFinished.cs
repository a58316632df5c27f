/*
 * Closes out a finished backup. It checks the event type and required properties, then reads the
 * agent's row in solmezaProgress, which BackupInProgress wrote. In one SQL batch it deletes that
 * row, inserts a solmezaHistory row and reads back the new id. It stores any reported errors in
 * solmezaError under that id, and for a Backup job that was not Cancelled it posts a status alert.
 * If no progress row matches, the event is dropped quietly. This handler's own errors propagate
 * unchanged; any other exception is wrapped in BackupFinishedHandleEventError.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Newtonsoft.Json;

using Pridavex.SB.VSAInterop.EventReceiver;
using Pridavex.SB.VSAInterop.Alert;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Log;

using Pridavex.Utility.Globalization;
using Valtania.DB.SQL;
using Valtania.Diagnostics;

using SOLMEZA.WebLib.BackupStatus;
using SOLMEZA.WebLib.Alerts;
using SOLMEZA.WebLib;
using SOLMEZA.WebLib.Schedule;

namespace SOLMEZA.WebLib.EventHandlers
{
	/// <summary>
	/// HandleEvent rethrows this type unchanged and wraps every other exception in it, so callers
	/// only need to catch this one type.
	/// </summary>
	public class BackupFinishedHandleEventError : BaseError
	{
		internal BackupFinishedHandleEventError(string message) : base(message)
		{
		}
		internal BackupFinishedHandleEventError(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
	
	/// <summary>
	/// Because it derives from BackupFinishedHandleEventError, a catch for the base type also
	/// catches it.
	/// </summary>
	public class BackupAlreadyFinishedError : BackupFinishedHandleEventError
	{
		public BackupAlreadyFinishedError(string message) : base(message)
		{
		}
	}
	
	public class BackupFinished : IEventHandler
	{
		
		/// <summary>
		/// Events whose EventType differs from this constant are rejected with "Unknown Event
		/// Type".
		/// </summary>
		static readonly Guid FINISHED_EVENT_TYPE_GUID = new Guid("{A752C27F-CC73-4887-94E1-7E9294626523}");
		public BackupFinished()
		{
		}
		
		public void HandleEvent(Event receivedEvent)
		{
			try
			{
			
				// confirm that the event type is valid
				if (receivedEvent.EventType != FINISHED_EVENT_TYPE_GUID)
				{
					throw new BackupFinishedHandleEventError("Unknown Event Type");
				}
				
				// required fields
				if (String.IsNullOrEmpty(receivedEvent.AgentGuid))
				{
					throw new BackupFinishedHandleEventError("No AgentGuid specified");
				}
				
				// Only presence is checked here. totalDataSentBytes and status are used as raw
				// strings, while exceptionCount and taskId go through GetEventProperty, so
				// non-numeric text becomes 0 instead of an error.
				if (!receivedEvent.EventProperties.ContainsKey("totalDataSentBytes"))
				{
					throw new BackupFinishedHandleEventError("totalDataSentBytes not specified");
				}
				
				if (!receivedEvent.EventProperties.ContainsKey("status"))
				{
					throw new BackupFinishedHandleEventError("status not specified");
				}
				
				if (!receivedEvent.EventProperties.ContainsKey("exceptionCount"))
				{
					throw new BackupFinishedHandleEventError("exceptionCount not specified");
				}
				
				if (!receivedEvent.EventProperties.ContainsKey("taskId"))
				{
					throw new BackupFinishedHandleEventError("taskId not specified");
				}
				
				// "0" means no process instance was given. The lookup and delete then match on
				// agentGuid alone, and the history row stores the Guid.Empty string instead.
				string processInstance = "0";
				if (receivedEvent.EventProperties.ContainsKey("processInstance"))
				{
					processInstance = receivedEvent.EventProperties["processInstance"];
				}
				
				// The clause holds only fixed text, and values are bound through parameters. The
				// DELETE below reuses it, so the rows removed are the ones matched here.
				string whereClause = " WHERE ";
				if (processInstance == "0")
				{
					whereClause += "agentGuid = @agentGuid";
				}
				else
				{
					whereClause += "agentGuid = @agentGuid AND processInstance = @processInstance";
				}

				// insert an entry into the history table
				// retrieve info from the kobprogress table
				string selectProgressQuery =
								@"	SELECT
										startTime,
										jobType,
										startType
									FROM
										solmezaProgress" + whereClause;

				// The two branches differ only in whether @processInstance is bound, which must
				// match the placeholders chosen in whereClause.
				DataTable dt;
				if (processInstance == "0")
				{
					dt = SQLClientExecute.FillOperation(selectProgressQuery,
						new SQLParams
						{
							{ "agentGuid", receivedEvent.AgentGuid }
						});
				}
				else
				{
					dt = SQLClientExecute.FillOperation(selectProgressQuery,
						new SQLParams
						{
							{ "agentGuid", receivedEvent.AgentGuid },
							{ "processInstance", processInstance },
						});
				}
				// Without a progress row there is no start time or job type to record, so no
				// history row or alert is produced.
				if (dt.Rows.Count == 0)
				{
					return;
				}
				
				// Only the first matched row supplies startTime, jobType and startType. The DELETE
				// uses the same clause, so every matched row is removed.
				DateTime startTime = Convert.ToDateTime(dt.Rows[0]["startTime"]);					
					
				string jobType = Convert.ToString(dt.Rows[0]["jobType"]);
				string startType = Convert.ToString(dt.Rows[0]["startType"]);

				// Optional counters: -1 means the property was absent. The storage, file and
				// request counts are clamped to 0 below, while exceptionCount and taskId are
				// stored as returned.
				long rawStorageUsed = GetEventProperty(receivedEvent, "totalDataStorageUsedRawBytes");
				long actualStorageUsed = GetEventProperty(receivedEvent, "totalDataStorageUsedActualBytes");
				long numberOfFiles = GetEventProperty(receivedEvent, "numberOfFiles");
				long numberOfFilesTransferred = GetEventProperty(receivedEvent, "numberOfFilesTransferred");
				long exceptionCount = GetEventProperty(receivedEvent, "exceptionCount");
				long taskId = GetEventProperty(receivedEvent, "taskId");
				long getRequests  = GetEventProperty(receivedEvent, "getRequests");
				long putRequests = GetEventProperty(receivedEvent, "putRequests");
				
				// SCOPE_IDENTITY in the same batch returns the identity of the history row just
				// inserted. endTime comes from the database's UTC clock, and startTime comes from
				// the progress row.
				string updateQuery = @"	DELETE FROM
											solmezaProgress" + whereClause + @";

										INSERT INTO solmezaHistory
											(agentGuid, profileGuid, startTime, endTime,
											 totalDataTransferredBytes, status,
											 totalDataStorageUsedRawBytes, totalDataStorageUsedActualBytes,
											 jobType, startType, numberOfFiles, numberOfFilesTransferred,
											 exceptionCount, taskId, processInstance, getRequests, putRequests)
										VALUES
											(@agentGuid, @profileGuid, @startTime, GETUTCDATE(),
											 @totalDataTransferredBytes, @status,
											 @totalDataStorageUsedRawBytes, @totalDataStorageUsedActualBytes,
											 @jobType, @startType, @numberOfFiles, @numberOfFilesTransferred,
											 @exceptionCount, @taskId, @processInstance, @getRequests, @putRequests);

										SELECT SCOPE_IDENTITY()";

				string status = receivedEvent.EventProperties["status"];
				// An absent profileGuid is sent as DBNull so the column receives SQL NULL.
				object profileGuid = receivedEvent.EventProperties.ContainsKey("profileGuid") ? receivedEvent.EventProperties["profileGuid"] : DBNull.Value;

				// Negative counters are stored as 0; for example, a missing numberOfFiles reads as
				// -1 and is saved as 0.
				Dictionary<string, object> updateParams = new Dictionary<string, object>
				{
					{ "agentGuid", receivedEvent.AgentGuid },
					{ "profileGuid", profileGuid },
					{ "totalDataTransferredBytes", receivedEvent.EventProperties["totalDataSentBytes"] },
					{ "totalDataStorageUsedRawBytes", rawStorageUsed < 0 ? 0 : rawStorageUsed },
					{ "totalDataStorageUsedActualBytes", actualStorageUsed < 0 ? 0 : actualStorageUsed },
					{ "status", status },
					{ "jobType",  jobType },
					{ "startType",  startType },
					{ "exceptionCount",  exceptionCount },
					{ "taskId",  taskId },
					{ "numberOfFiles",  numberOfFiles < 0 ? 0 : numberOfFiles },
					{ "numberOfFilesTransferred",  numberOfFilesTransferred < 0 ? 0 : numberOfFilesTransferred },
					{ "startTime", startTime },
					{ "processInstance", processInstance == "0" ? Guid.Empty.ToString() : processInstance },
					{ "getRequests",  getRequests < 0 ? 0 : getRequests },
					{ "putRequests",  putRequests < 0 ? 0 : putRequests }
				};
				
				// id keys the solmezaError rows below and is passed to the alert.
				int id = SQLClientExecute.ScalarOperation<int>(updateQuery, updateParams);
				
				// This text remains the alert detail when the event lacks either error list.
				string errorDetails = Xlate.Translate("Unknown Error");
				// Both lists are required together. If either is missing, no solmezaError rows are
				// written.
				if (receivedEvent.EventPropertyLists.ContainsKey("errorName") && receivedEvent.EventPropertyLists.ContainsKey("errorDetails"))
				{
					List<string> errorNames = receivedEvent.EventPropertyLists["errorName"];
					List<string> errorDetailsList = receivedEvent.EventPropertyLists["errorDetails"];

					// By this point the progress row has been deleted and the history row
					// inserted, so this exception leaves those changes in place.
					if (receivedEvent.EventProperties["status"] == BackupStatus.Status.Failed.DBEntry && errorNames.Count == 0)
					{
						throw new BackupFinishedHandleEventError("Invalid error details");
					}
					
					Valtania.Diagnostics.Contract.Assert(errorNames.Count == errorDetailsList.Count, "Error name and details do not match up");
					
					// Names and details are paired by index, giving one solmezaError row per name.
					for (int i = 0; i < errorNames.Count; ++i)
					{
						updateQuery = @"	INSERT INTO solmezaError
												(solmezaHistoryId, name, details)
											VALUES
												(@solmezaHistoryId, @name, @details)";
												
						updateParams = new SQLParams
						{
							{ "solmezaHistoryId", id },
							{ "name", errorNames[i] },
							{ "details", errorDetailsList[i] }
						};
						SQLClientExecute.NonQueryOperation(updateQuery, updateParams);
						
						// Each occurrence of this error name also schedules a "Retry" backup for
						// the same agent.
						if (errorNames[i] == "BillingKeySessionExpired")
						{
							ScheduleBackup.Schedule("Retry", 12346789, VSASession.GetSessionId(), true, receivedEvent.AgentGuid);
						}
					}

					// The alert lists names only. For example, names ["A","B"] give "A\n * B",
					// which the prefix below turns into "\n\n * A\n * B".
					errorDetails = String.Join("\n * ", errorNames.ToArray());
				}
				
				// create the alert
				errorDetails = "\n\n * " + errorDetails;
				// jobType is compared with the enum member's name, so only rows whose jobType text
				// is exactly "Backup" raise an alert.
				if((jobType == JobType.Backup.ToString()) && (status != "Cancelled"))
				{
					try
					{
					SolmezaAlert alert = BackupStatusAlert.ForStatus(status, receivedEvent.AgentGuid, id, errorDetails, exceptionCount);
					AlertRequestResponse response = alert.Post();

					response.ToString();
					}
					catch (Exception ex)
					{
						
						// If either stored string does not name an enum member, Enum.Parse throws
						// from inside this catch and the outer handler wraps it.
						var jobTypeEnum = (JobType)Enum.Parse(typeof(JobType), jobType);
						var startTypeEnum = (StartType)Enum.Parse(typeof(StartType),startType);
						
						var logType = Params.LogKPLSAccessInSOLMEZA;
						DynamicDebugLog.Log(logType, String.Format("An Exception happen in BackupFinished update while posting the alert: {0}", ex),"SOLMEZA");
						SolmezaAlert.HandleAlertFailure(receivedEvent.AgentGuid, jobTypeEnum, startTypeEnum, ex);
					}
				}
			}
			catch (BackupFinishedHandleEventError)
			{
				// Validation errors and "Invalid error details" keep their own message rather than
				// being wrapped.
				throw;
			}
			catch (Exception ex)
			{
				// SQL, conversion and other failures are wrapped, keeping the cause as the inner
				// exception.
				throw new BackupFinishedHandleEventError("HandleEvent() Failed", ex);
			}

		}

		/// <summary>
		/// Returns -1 when the key is absent. When the key is present, TryParse overwrites value,
		/// so "42" gives 42 and "abc" gives 0.
		/// </summary>
		private static long GetEventProperty(Event evt, string property)
		{
			try
			{
				long value = -1;
				if (evt.EventProperties.ContainsKey(property))
				{
					Int64.TryParse(evt.EventProperties[property], out value);	
				}

				return value;
			}
			catch (KeyNotFoundException ex)
			{
				throw new BackupFinishedHandleEventError("Expected to find a value for " + property, ex);
			}
		}
	}
}
