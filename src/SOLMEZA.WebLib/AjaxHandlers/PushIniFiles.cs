/*
 * Schedules, for one agent and to run now, either the script that pushes INI files or the one that
 * deletes them, chosen by the pushFiles request value. The reply is a JSON success flag, which
 * becomes false on any exception.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using System.Web;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Security;
using SOLMEZA.WebLib.Scripts;

namespace SOLMEZA.WebLib.AjaxHandlers
{
    public class PushIniFiles : SessionAwareHandlerBase
    {
        public override void ProcessRequest(HttpContext context)
        {
            Hashtable response = new Hashtable();

            try
            {
                string agentGuid = context.Request["agentGuid"];
                AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid, false);

                bool pushFiles = true;
                // TryParse accepts "true" or "false" in any letter case. A missing, empty or other
                // value fails and falls back to true, so only an explicit false selects deletion.
                if (!bool.TryParse(context.Request["pushFiles"], out pushFiles)) pushFiles = true;

                if (pushFiles)
                {
                    ClassicScheduler.ScheduleScript((long)StaticScriptIds.PushIniFiles, agentGuid, DateTime.Now);
                }
                else
                {
                    ClassicScheduler.ScheduleScript((long)StaticScriptIds.DeleteIniFiles, agentGuid, DateTime.Now);
                }
                response["success"] = true;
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
