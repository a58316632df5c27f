/*
 * Starts deleting selected backup files for one agent, after recording any task the agent still
 * has in progress as cancelled. A subclass supplies the tab and function for the access check, and
 * the agent check follows. The fileSelection JSON from the form becomes a DeleteFileSelection,
 * which is tagged with the agent and saved. Each of the agent's solmezaProgress rows is then moved
 * into solmezaHistory as Cancelled with a solmezaError entry, and finally a DeleteProcess is
 * started. The reply is a JSON success flag.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using static Pridavex.SB.VSAInterop.Security.FunctionAccess;
using Pridavex.SB.VSAInterop.Security;
using System.Collections.Specialized;
using SOLMEZA.WebLib.Object;


namespace SOLMEZA.WebLib.Delete
{
    public abstract class ScheduleDeleteBaseHandler : SessionAwareHandlerBase
    {
        // Every ScheduleDeleteBaseHandler specifies the UI tab and function it is associated with
        // For security checks.
        protected abstract TabId TabId { get; }
        protected abstract FunctionId FunctionId { get; }

        public override void ProcessRequest(System.Web.HttpContext context)
        {
            
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                VSASession.GetSessionId(),
                TabId,
                FunctionId);
            
            var response = new Hashtable();
            var session = VSASession.GetSessionId();
            string agentGuid = context.Request.Params["agentGuid"];

            AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid, false);

            AdminInfo LoggedInAdminInfo = AdminInfo.GetLoggedInAdminInfo(session);

            // NameValeCollection containing the files to be deleted
            NameValueCollection form = context.Request.Form;
            var agent = new AgentData(agentGuid);

            string fsJson = form["fileSelection"];
            DeleteFileSelection fileSelection = SolmezaFactory.Instance.Create<DeleteFileSelection>(fsJson);

            fileSelection.AgentGuid = agentGuid;
            fileSelection.SaveToJSONFile();

            // Setting up the Running backup task in case it is cancelled
            string runningBackup = @"SELECT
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

            var queryParams = new Valtania.DB.SQL.SQLParams();
            queryParams.Add("agentGuid", agentGuid);
            // All progress rows are read into memory first, because the batch below deletes all of
            // the agent's progress rows on its first pass.
            System.Data.DataTable runningBackupResults = Valtania.DB.SQL.SQLClientExecute.FillOperation(runningBackup, queryParams);

            foreach (System.Data.DataRow backupTask in runningBackupResults.Rows)
            {
                // One batch clears the agent's progress and archives the task in solmezaHistory,
                // with the current UTC time as timeoutTime. It then adds a solmezaError row whose
                // solmezaHistoryId is SCOPE_IDENTITY(), the id just generated by that history
                // insert in the same batch. With two progress rows, the first pass deletes both,
                // but each pass still writes its own history and error rows from the values
                // already read.
                string deleteFromProgress = @"DELETE FROM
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

                string taskType = System.Convert.ToString(backupTask["jobType"]);
                string taskMessage = "";

                // jobType "Backup" and "Restore" get their own message. Any other value, including
                // an empty one from a null column, is reported as a cancelled delete.
                if (taskType == "Backup")
                {
                    taskMessage = "The Backup operation was cancelled.";
                }
                else if (taskType == "Restore")
                {
                    taskMessage = "The Restore operation was cancelled.";
                }
                else
                {
                    taskMessage = "The Delete operation was cancelled.";
                }

                var taskCancelled = new Valtania.DB.SQL.SQLParams();
                taskCancelled.Add("status", "Cancelled");
                taskCancelled.Add("errorName", "Cancelled");
                taskCancelled.Add("errorDetails", taskMessage);
                taskCancelled.Add("agentGuid", agentGuid);
                taskCancelled.Add("profileGuid", backupTask["profileGuid"]);
                taskCancelled.Add("jobType", taskType);
                taskCancelled.Add("startTime", backupTask["startTime"]);
                taskCancelled.Add("startType", System.Convert.ToString(backupTask["startType"]));
                // currentDataTransferredBytes is stored as totalDataTransferredBytes, so the
                // history records how much had been transferred up to the cancellation.
                taskCancelled.Add("totalDataTransferredBytes", System.Convert.ToInt64(backupTask["currentDataTransferredBytes"]));
                taskCancelled.Add("numberOfFiles", System.Convert.ToInt32(backupTask["numberOfFiles"]));
                taskCancelled.Add("numberOfFilesTransferred", System.Convert.ToInt32(backupTask["numberOfFilesTransferred"]));
                taskCancelled.Add("processInstance", System.Convert.ToString(backupTask["processInstance"]));

                Valtania.DB.SQL.SQLClientExecute.ScalarOperation<int>(deleteFromProgress, taskCancelled);
            }

            // The selection is parsed a second time, from Request.Params, which also contains form
            // fields, and wrapped in a DeleteProcess. The agent guid is passed to StartDelete as
            // an argument.
            DeleteFileSelection filesToDelete = SolmezaFactory.Instance.Create<DeleteFileSelection>(context.Request.Params["fileSelection"]);
            var deleteProcess = new DeleteProcess { FilesToDelete = filesToDelete };
            deleteProcess.StartDelete(agentGuid);

            // Reached only if nothing above threw. There is no catch in this method, so failures
            // leave it as exceptions instead of a success=false reply.
            response["success"] = true;

            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(response));

        }

        internal class ExistingBackupInProgressException : SystemException
        {
            public ExistingBackupInProgressException()
            {

            }
        }
    }
}
