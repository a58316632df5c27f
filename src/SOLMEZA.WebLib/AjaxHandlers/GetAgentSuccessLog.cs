/*
 * Handles an AJAX request asking an agent to upload the success log of one task. Once agent access
 * is checked, it schedules the upload script only if the agent is connected, passing the task id
 * as a script variable, and returns the path where the log is expected. An offline agent and an
 * exception both give success=false with a message. The JSON reply is gzip-compressed as it is
 * written.
 */
using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using System.Web;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Security;
using SOLMEZA.WebLib.Scripts;

namespace SOLMEZA.WebLib.AjaxHandlers
{
    internal class GetAgentSuccessLog : SessionAwareHandlerBase
    {
        private readonly DateTime SCHEDULE_FIRST_DATE = new DateTime(1970, 1, 1);

        public override void ProcessRequest(HttpContext context)
        {
            Hashtable response = new Hashtable();

            try
            {
                string agentGuid = context.Request["agentGuid"];
                AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid, false);

                // taskId is the numeric value of the id of this script task. It is included in the name of the log file in both backup and delete tasks
                // and is used to make sure we select the proper file to retrieve.  The File system restore task does not include this, so it is emtpy.
                uint taskId = Convert.ToUInt32(context.Request["taskId"]);

                // One id serves both the prompt and the scheduling call, so the taskId variable
                // belongs to the queued upload script.
                long scriptId = (long)StaticScriptIds.UploadSOLMEZAAgentSuccessLog;

                bool online = new AgentOnline(agentGuid).Connected;
                response["agentOnline"] = online;

                if (online)
                {
                    var scriptPrompt = new ScriptPrompt
                    {
                        ScriptId = scriptId,
                        Variables = new System.Collections.Generic.List<ScriptPrompt.Variable>
                        {
                            new ScriptPrompt.Variable
                            {
                                Name = "taskId",
                                Value = taskId.ToString()
                            }
                        }
                    };
                    
                    string userProfilePath = new AgentPath(agentGuid).UserProfileAuditPath;
                    // With taskId 7 this is <UserProfileAuditPath>\SOLMEZA\solmeza_success_7.log,
                    // which follows the exception-log naming apart from the prefix. A missing
                    // taskId converts to 0.
                    string eventualLogPath = Path.Combine(Path.Combine(userProfilePath, "SOLMEZA"), string.Format("solmeza_success_{0}.log", taskId));

                    // This matches the exception-log call: fixed first date, high-priority
                    // channel, the logged-in admin's login name and the prompt carrying taskId.
                    ClassicScheduler.ScheduleScript(
                        scriptId,
                        agentGuid,
                        SCHEDULE_FIRST_DATE,
                        null,
                        null,
                        null,
                        AdminInfo.GetLoggedInAdminInfo().LoginName,
                        ClassicScheduler.HIGH_PRIORITY_CHANNEL,
                        scriptPrompt);

                    response["success"] = true;
                    response["eventualLogPath"] = eventualLogPath;
                }
                else
                {
                    response["success"] = false;
                    // Unlike the exception-log handler, an offline agent gets an explicit message,
                    // so the client can show why nothing was scheduled.
                    response["msg"] = "Agent Offline";
                }
            }
            catch (Exception e)
            {
                response["success"] = false;
                // Catches conversion errors from a non-numeric or out-of-range taskId as well as
                // scheduling failures.
                response["msg"] = e.Message;
            }

            // The filter has to be installed before Write so the serialized JSON passes through
            // the GZipStream. The Content-encoding header tells the client to decompress it.
            context.Response.Filter = new System.IO.Compression.GZipStream(context.Response.Filter, System.IO.Compression.CompressionMode.Compress);
            context.Response.AppendHeader("Content-encoding", "gzip");
            // Marks the response as varying by Accept-encoding, so caches keep compressed and
            // uncompressed variants apart.
            context.Response.Cache.VaryByHeaders["Accept-encoding"] = true;

            context.Response.ContentType = "text/plain";
            context.Response.Write(JsonConvert.SerializeObject(response));
        }
    }
}
