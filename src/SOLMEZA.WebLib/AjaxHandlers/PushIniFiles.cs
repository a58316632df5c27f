using System;
using System.Collections;
using Newtonsoft.Json;
using System.Web;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Security;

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
                if (!bool.TryParse(context.Request["pushFiles"], out pushFiles)) pushFiles = true;

                if (pushFiles)
                {
                    ClassicScheduler.ScheduleScript(1167, agentGuid, DateTime.Now);
                }
                else
                {
                    ClassicScheduler.ScheduleScript(1169, agentGuid, DateTime.Now);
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
