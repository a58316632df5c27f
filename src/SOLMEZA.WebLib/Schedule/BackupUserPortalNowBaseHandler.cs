/*
 * Checks tab and function access, then agent access, and schedules a manual run-now backup for one
 * agent. The reply is JSON with success and, on ApplicationException, its message.
 */
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.SB.VSAInterop.Security;
using System;
using System.Collections;
using System.Web;
using Newtonsoft.Json;

namespace SOLMEZA.WebLib.Schedule
{
    /// <summary>
    /// Schedules an immediate backup for an agent. Intended to be called from the SOLMEZA's User Portal Page.
    /// </summary>
    public abstract class BackupUserPortalNowBaseHandler : SessionAwareHandlerBase
    {
        protected abstract FunctionAccess.TabId TabId { get; }
        protected abstract FunctionAccess.FunctionId FunctionId { get; }

        public override void ProcessRequest(HttpContext context)
        {
            // This check runs before HandleBackupRequest, so a refused user never reaches
            // scheduling.
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(VSASession.GetSessionId(), TabId, FunctionId);

            string agentGuid = context.Request["agentGuid"];

            Hashtable resultsTable = HandleBackupRequest(agentGuid);

            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(resultsTable));
        }

        protected Hashtable HandleBackupRequest(string agentGuid)
        {
            Hashtable resultsTable = new Hashtable();

            try
            {
                AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid, false);

                int sessionId = VSASession.GetSessionId();

                AdminInfo admin = AdminInfo.GetLoggedInAdminInfo(sessionId);

                // Passing true makes ScheduleBackup assign the event to this agent alone. "Manual"
                // becomes the StartType in the task data.
                ScheduleBackup.Schedule("Manual", admin.ID, sessionId, true, agentGuid);

                resultsTable["success"] = true;
            }
            catch (ApplicationException ex)
            {
                resultsTable["success"] = false;
                resultsTable["msg"] = ex.Message;
            }

            return resultsTable;
        }
    }
}
