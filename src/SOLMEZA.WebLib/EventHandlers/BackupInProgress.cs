/*
 * Upserts live progress for a running backup into solmezaProgress, keyed by agentGuid and
 * processInstance. It validates the event, parses optional counters using -1 as the "absent"
 * marker, and re-estimates the seconds remaining from the process start time. The first event for
 * a key inserts the row with fixed startType and jobType; later events update the counters.
 * BackupFinished later reads this row and deletes it. Every exception is logged before it
 * propagates, and any exception not of this handler's own type is wrapped in
 * BackupInProgressHandleEventError.
 */
using System;
using System.Globalization;

using Newtonsoft.Json;

using Pridavex.SB.VSAInterop.EventReceiver;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.Log;

using Valtania.DB.SQL;

namespace SOLMEZA.WebLib.EventHandlers
{
	public class BackupInProgressHandleEventError : BaseError
	{
		internal BackupInProgressHandleEventError(string message) : base(message)
		{
		}

		internal BackupInProgressHandleEventError(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
	
	public class BackupInProgress : IEventHandler
	{
		
		/// <summary>
		/// Events of any other type are rejected with "Unknown Event Type".
		/// </summary>
		static readonly Guid IN_PROGRESS_EVENT_TYPE_GUID = new Guid("{18962D9C-A3C3-49c8-A473-C668FC70A93B}");
		public BackupInProgress()
		{

		}
		
		public void HandleEvent(Event receivedEvent)
		{
			try
			{
				// confirm that the event type is valid
				if (receivedEvent.EventType != IN_PROGRESS_EVENT_TYPE_GUID)
				{
					throw new BackupInProgressHandleEventError("Unknown Event Type");
				}

				// required fields
				if (String.IsNullOrEmpty(receivedEvent.AgentGuid))
				{
					throw new BackupInProgressHandleEventError("No AgentGuid specified");
				}

				// Both values are bound to SQL as raw strings, so only their presence is checked.
				if (!receivedEvent.EventProperties.ContainsKey("totalDataSentBytes"))
				{
					throw new BackupInProgressHandleEventError("totalDataSentBytes not specified");
				}

				if (!receivedEvent.EventProperties.ContainsKey("percentComplete"))
				{
					throw new BackupInProgressHandleEventError("percentComplete not specified");
				}

				// Each optional counter starts at -1. TryParse replaces it with 0 on unparseable
				// text, so -1 means absent, and negatives are stored as 0.
				long numberOfFiles = -1;
				if (receivedEvent.EventProperties.ContainsKey("numberOfFiles"))
				{
					Int64.TryParse(receivedEvent.EventProperties["numberOfFiles"], out numberOfFiles);	
				}
				
				long numberOfFilesTransferred = -1;
				if (receivedEvent.EventProperties.ContainsKey("numberOfFilesTransferred"))
				{
					Int64.TryParse(receivedEvent.EventProperties["numberOfFilesTransferred"], out numberOfFilesTransferred);	
				}

				string currentFilePath = "";
				if (receivedEvent.EventProperties.ContainsKey("currentFilePath"))
				{
					currentFilePath = receivedEvent.EventProperties["currentFilePath"];	
				}
				
				// The agent's own estimate is kept whenever no usable start time or transfer rate
				// exists.
				int secondsRemaining = -1;
				if (receivedEvent.EventProperties.ContainsKey("secondsRemaining"))
				{
					Int32.TryParse(receivedEvent.EventProperties["secondsRemaining"], out secondsRemaining);
				}
				
				long bytesRemaining = -1;
				if (receivedEvent.EventProperties.ContainsKey("bytesRemaining"))
				{
					Int64.TryParse(receivedEvent.EventProperties["bytesRemaining"], out bytesRemaining);
				}
				
				long filesRemaining = -1;
				if (receivedEvent.EventProperties.ContainsKey("filesRemaining"))
				{
					Int64.TryParse(receivedEvent.EventProperties["filesRemaining"], out filesRemaining);
				}
				
				long totalDataBytes = -1;
				if (receivedEvent.EventProperties.ContainsKey("totalDataBytes"))
				{
					Int64.TryParse(receivedEvent.EventProperties["totalDataBytes"], out totalDataBytes);
				}
				
				long totalBytesProcessed = -1;
				if (receivedEvent.EventProperties.ContainsKey("totalBytesProcessed"))
				{
					Int64.TryParse(receivedEvent.EventProperties["totalBytesProcessed"], out totalBytesProcessed);
				}
				
				// This default is the same Guid.Empty string that BackupFinished writes to history
				// for "0". With "0", BackupFinished matches on agentGuid alone, so it still finds
				// this row.
				string processInstance = Guid.Empty.ToString();
				if (receivedEvent.EventProperties.ContainsKey("processInstance"))
				{
					processInstance = receivedEvent.EventProperties["processInstance"];
				}
				
				// Calculate the time remaining
				// First calculate the time passed since the backup started
				DateTime currentTime = DateTime.UtcNow;
				// A startTime equal to currentTime marks "no usable start time" and skips the rate
				// estimate; a failed parse restores that marker.
				DateTime startTime = currentTime;
				float expectedRemainingTime = secondsRemaining;
				if(receivedEvent.EventProperties.ContainsKey("processStartTime"))
				{
					// Text without a zone is read as UTC and text with an offset is converted, so
					// the value is comparable with DateTime.UtcNow.
					if (!DateTime.TryParse(receivedEvent.EventProperties["processStartTime"], null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out startTime))
					{
						startTime = currentTime;
					}
				}
				if (startTime != currentTime)
				{
					// A tick is 100 ns, so dividing by 10,000,000 gives seconds.
					float timePassed = (currentTime.Ticks - startTime.Ticks)/10000000f;
					// Example: with 100 s elapsed, totalDataBytes 1000 and bytesRemaining 600, the
					// rate is 4 bytes/s and the estimate is 600/4 = 150 s. If both are absent, the
					// rate is 0 and the agent's estimate stays.
					float averageDataTransferRate = (totalDataBytes - bytesRemaining)/timePassed;
					// Skipping a zero rate avoids float division yielding infinity or NaN.
					if (averageDataTransferRate != 0)
					{
						expectedRemainingTime = bytesRemaining/averageDataTransferRate;
					}
				}

				// IF EXISTS picks UPDATE or INSERT in a single statement. Both branches key on
				// agentGuid plus processInstance.
				string updateQuery = @"IF EXISTS (SELECT 'X' FROM solmezaProgress WHERE agentGuid = @agentGuid AND processInstance = @processInstance)		
					UPDATE
						solmezaProgress 
					SET
						currentDataTransferredBytes = @currentDataTransferredBytes,
						percentComplete = @percentComplete,
						numberOfFiles = @numberOfFiles,
						numberOfFilesTransferred = @numberOfFilesTransferred,
						lastUpdated = GETUTCDATE(),
						currentFilePath = @currentFilePath,
						secondsRemaining = @secondsRemaining,
						bytesRemaining = @bytesRemaining,
						filesRemaining = @filesRemaining,
						totalDataBytes = @totalDataBytes
					WHERE
						agentGuid = @agentGuid
							AND
						processInstance = @processInstance
				ELSE
					INSERT INTO solmezaProgress (
						agentGuid,
						guestAgentGuid,
						profileGuid,
						startType,
						jobType,
						currentDataTransferredBytes,
						percentComplete,
						numberOfFiles,
						numberOfFilesTransferred,
						startTime,
						lastUpdated,
						currentFilePath,
						secondsRemaining,
						bytesRemaining,
						filesRemaining,
						processInstance,
						totalDataBytes
					) VALUES (
						@agentGuid,
						NULL, -- FIX: we should send guestAgentGuid
						NULL, -- FIX: can we get the profile guid?
						'Retry', -- FIX: can we get the Start Type
						'Backup', -- FIX: can we get the Job Type
						@currentDataTransferredBytes,
						@percentComplete,
						@numberOfFiles,
						@numberOfFilesTransferred,
						DATEADD(SECOND, -1, GETUTCDATE()), -- FIX: we currently assume that the case where startTime == lastUpdated means the backup is waiting for the script to start. Thus, we use a 1-second difference as a hack to tell this case apart. Better would be to have a unique job id from the agent so we could tell this was a newly started backup
						GETUTCDATE(),
						@currentFilePath,
						@secondsRemaining,
						@bytesRemaining,
						@filesRemaining,
						@processInstance,
						@totalDataBytes	
					)";
				
				// The float estimate is clamped too. For example, bytesRemaining -1 with a
				// positive rate gives a negative estimate, which is stored as 0.
				var updateParams = new SQLParams
				{
					{ "agentGuid", receivedEvent.AgentGuid },
					{ "currentDataTransferredBytes", receivedEvent.EventProperties["totalDataSentBytes"] },
					{ "percentComplete", receivedEvent.EventProperties["percentComplete"] },
					{ "numberOfFiles", numberOfFiles < 0 ? 0 : numberOfFiles },
					{ "numberOfFilesTransferred", numberOfFilesTransferred < 0 ? 0 : numberOfFilesTransferred },
					{ "currentFilePath", currentFilePath },
					{ "secondsRemaining", expectedRemainingTime < 0 ? 0 : expectedRemainingTime },
					{ "bytesRemaining", bytesRemaining < 0 ? 0 : bytesRemaining },
					{ "filesRemaining", filesRemaining < 0 ? 0 : filesRemaining },
					{ "totalDataBytes", totalDataBytes < 0 ? 0 : totalDataBytes },
					{ "processInstance", processInstance },
				};
				SQLClientExecute.NonQueryOperation(updateQuery, updateParams);
			}
			catch (BackupInProgressHandleEventError ex)
			{
				// Validation errors are logged and rethrown as they are.
				var logType = Params.LogKPLSAccessInSOLMEZA;
				DynamicDebugLog.Log(logType, String.Format("An Exception happen in Progress update: {0}", ex),"SOLMEZA");
				throw;
			}
			catch (Exception ex)
			{	
				// Any other failure is logged and then wrapped with the original as its inner
				// exception.
				var logType = Params.LogKPLSAccessInSOLMEZA;
				DynamicDebugLog.Log(logType, String.Format("An Exception happen in Progress update: {0}", ex),"SOLMEZA");
				throw new BackupInProgressHandleEventError("HandleEvent() Failed", ex);
			}
		}
	}
}
