/*
 * Schedules the agent-log upload script for one agent to run now and returns, in JSON, where the
 * zipped logs are expected under the agent's audit path. Unlike the task-specific log handlers, it
 * neither checks whether the agent is online nor sends a task id. An exception yields only
 * success=false, without a message.
 */
using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using System.Web;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.SB.VSAInterop.Security;
using SOLMEZA.WebLib.Scripts;

namespace SOLMEZA.WebLib.AjaxHandlers
{
    public class GetAgentLogs : SessionAwareHandlerBase
    {
        public override void ProcessRequest(HttpContext context)
        {
            Hashtable response = new Hashtable();

            try
            {
                string agentGuid = context.Request["agentGuid"];
                AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid, false);

                // The log will be retrieved directly by the client.
                ClassicScheduler.ScheduleScript((long)StaticScriptIds.UploadSOLMEZAAgentLogs, agentGuid, DateTime.Now);

                string userProfilePath = new AgentPath(agentGuid).UserProfileAuditPath;

                response["success"] = true;
                // The file name is fixed, for example
                // <UserProfileAuditPath>\SOLMEZA\SOLMEZAAgentLogs.zip, so every request for an
                // agent points at the same file.
                response["eventualLogPath"] = Path.Combine(Path.Combine(userProfilePath, "SOLMEZA"), "SOLMEZAAgentLogs.zip");
            }
            catch
            {
                response["success"] = false;
            }

            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(response));
        }
    }
}
