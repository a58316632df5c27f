/*
 * HTTP handler that checks function access and agent access, then starts a restore built from
 * request parameters, and answers with a JSON object. Subclasses supply only the tab and function
 * ids used for the first check. Without forceRestore, a running job makes the reply success false
 * with msg "busy". With forceRestore, each solmezaProgress row for the agent is moved to
 * solmezaHistory as Cancelled, together with a solmezaError row, before the restore is queued. Any
 * other exception inside the try becomes success false with its message.
 */
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Security;
using SOLMEZA.WebLib;
using SOLMEZA.WebLib.Object;
using System;
using System.Collections;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json;
using SOLMEZA.WebLib.VSAInteropWrapper;

namespace SOLMEZA.WebLib.Restore
{
    public abstract class StartRestoreBaseHandler : SessionAwareHandlerBase
    {
        protected abstract FunctionAccess.TabId TabId { get; }
        protected abstract FunctionAccess.FunctionId FunctionId { get; }

        public override void ProcessRequest(HttpContext context)
        {
            // This check runs outside the try, so anything it throws is not turned into the JSON
            // reply below.
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(Pridavex.SB.VSAInterop.Admin.VSASession.GetSessionId(), TabId, FunctionId);

            Hashtable resultsObject = new Hashtable();

            try
            {
                string agentGuid = context.Request.Params["agentGuid"];
                AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid, false);

                // Optional. When present, the restore reads this guest agent's backups while still
                // running on agentGuid, so access to the guest agent is checked too.
                string guestAgentGuid = context.Request.Params["guestAgentGuid"];
                if (!string.IsNullOrEmpty(guestAgentGuid))
                {
                    AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(guestAgentGuid, false);
                }

                // Boolean.Parse throws on a missing or non-boolean value, and the generic catch
                // then reports that exception's message.
                var forceRestore = Boolean.Parse(context.Request.Params["forceRestore"]);

                if (!forceRestore)
                {
                    // The running-job test happens only when not forcing. The exception thrown
                    // here is caught below and mapped to msg "busy".
                    if (SolmezaProgress.IsRunning(agentGuid))
                        throw new ExistingBackupInProgressException();
                }
                else
                {
                    //get the current job and cancel it

                    string sqlQuery = @"SELECT
											profileGuid,
											jobType,
											startTime,
											startType,
											currentDataTransferredBytes,
											numberOfFiles,
											numberOfFilesTransferred,
											processInstance	
										 FROM
											solmezaProgress
										 WHERE 
											agentGuid = @agentGuid";

                    var tableData = Valtania.DB.SQL.SQLClientExecute.FillOperation(sqlQuery, new Valtania.DB.SQL.SQLParams
                    {
                        { "agentGuid", agentGuid }
                    });

                    // One history row and one error row are written per progress row. With no
                    // rows, nothing is cancelled and the restore still proceeds.
                    foreach (System.Data.DataRow row in tableData.Rows)
                    {
                        // The DELETE and both INSERTs run as one batch. SCOPE_IDENTITY() links the
                        // error row to the history row just inserted, and timeoutTime is set to
                        // the current UTC time.
                        string sqlTask = @"DELETE FROM
												solmezaProgress
											 WHERE
												agentGuid = @agentGuid;

										 	 INSERT INTO solmezaHistory (
												agentGuid,
												profileGuid,
												jobType,
												startTime,
												startType,
												timeoutTime,
												totalDataTransferredBytes,
												numberOfFiles,
												numberOfFilesTransferred,
												status,
												processInstance
											 ) VALUES (
												@agentGuid,
												@profileGuid,
												@jobType,
												@startTime,
												@startType,
												GETUTCDATE(),
												@totalDataTransferredBytes,
												@numberOfFiles,
												@numberOfFilesTransferred,
												@status,
												@processInstance
											 );

											INSERT INTO solmezaError (solmezaHistoryId, name, details) VALUES (SCOPE_IDENTITY(), @errorName, @errorDetails)";

                        var jobType = Convert.ToString(row["jobType"]);
                        var detailsMessage = "";

                        // Any job type other than exactly "Backup" is reported as a cancelled
                        // Restore.
                        if (jobType == "Backup")
                            detailsMessage = "The Backup operation was cancelled.";
                        else
                            detailsMessage = "The Restore operation was cancelled.";

                        // The scalar result is ignored; only the batch's side effects matter. The
                        // progress column currentDataTransferredBytes is stored as
                        // totalDataTransferredBytes.
                        Valtania.DB.SQL.SQLClientExecute.ScalarOperation<int>(sqlTask, new Valtania.DB.SQL.SQLParams
                        {
                            { "status", "Cancelled" },
                            { "errorName", "Cancelled" },
                            { "errorDetails", detailsMessage},
                            { "agentGuid", agentGuid },
                            { "profileGuid",  row["profileGuid"]},
                            { "jobType", jobType},
                            { "startTime", Convert.ToString(row["startTime"])},
                            { "startType", Convert.ToString(row["startType"])},
                            { "totalDataTransferredBytes", Convert.ToInt64(row["currentDataTransferredBytes"])},
                            { "numberOfFiles", Convert.ToInt32(row["numberOfFiles"])},
                            { "numberOfFilesTransferred", Convert.ToInt32(row["numberOfFilesTransferred"])},
                            { "processInstance", Convert.ToString(row["processInstance"])}
                        });
                    }
                }

                var restoreToPath = context.Request.Params["restoreToPath"];

                var value = context.Request.Params["fileSelection"];
                // The factory builds the RestoreFileSelection from the fileSelection parameter.
                // The remaining settings come from separate parameters.
                var fileSelection = SolmezaFactory.Instance.Create<RestoreFileSelection>(value);

                // Convert.ToInt32 of a null string yields 0, so a missing instance or date
                // parameter becomes 0. A non-numeric value throws instead.
                fileSelection.BackupInstanceNumber = Convert.ToInt32(context.Request.Params["instance"]);
                // Only the exact lowercase string "true" enables overwrite.
                fileSelection.ShouldOverwrite = (context.Request.Params["shouldOverwrite"] == "true");
                fileSelection.RestoreToFolder = restoreToPath;
                fileSelection.SnapshotDate = Convert.ToInt32(context.Request.Params["date"]);

                // The restore runs on agentGuid. It reads the guest agent's backups when a guest
                // was given, and otherwise that same agent's backups.
                RestoreProcess restore = new RestoreProcess
                {
                    FilesToRestore = fileSelection,
                    BackedUpAgentGuid = string.IsNullOrEmpty(guestAgentGuid) ? agentGuid : guestAgentGuid,
                };

                restore.StartRestore(agentGuid);

                resultsObject["success"] = true;
            }
            catch (ExistingBackupInProgressException)
            {
                resultsObject["success"] = false;
                resultsObject["msg"] = "busy";
            }
            catch (Exception ex)
            {
                resultsObject["success"] = false;
                resultsObject["msg"] = ex.Message;
            }

            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(resultsObject));
        }
    }

    /// <summary>
    /// Thrown above to signal the busy case to its dedicated catch.
    /// </summary>
    internal class ExistingBackupInProgressException : SystemException
    {
        public ExistingBackupInProgressException() : base() { }
    }
}
