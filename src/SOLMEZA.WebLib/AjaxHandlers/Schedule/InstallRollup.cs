/*
 * Schedules a run-now install, reinstall or uninstall of the rollup service on one agent, chosen
 * by the action request value, and answers with a JSON success flag. It implements IHttpHandler
 * directly instead of deriving from the session-aware base the other handlers use.
 */
using System;
using System.Collections;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.SB.VSAInterop.Security;
using SOLMEZA.WebLib.Scripts;
using Newtonsoft.Json;
using System.Web;

namespace SOLMEZA.WebLib.AjaxHandlers.Schedule
{
    public class InstallRollup : IHttpHandler
    {
        #region IHttpHandler Members

        /// <summary>
        /// False tells ASP.NET to create a fresh handler for each request instead of reusing this
        /// instance.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        #endregion

        public void ProcessRequest(HttpContext context)
        {
            Hashtable response = new Hashtable();

            try
            {
                string agentGuid = context.Request["agentGuid"];
                AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid, false);
                long scriptId;

                // Exact, case-sensitive string match: "Uninstall" and "Reinstall" pick their
                // scripts, and anything else, including a missing action, installs.
                if (context.Request["action"] == "Uninstall")
                {
                    scriptId = (long)StaticScriptIds.UninstallRollupService;
                }
                else if (context.Request["action"] == "Reinstall")
                {
                    scriptId = (long)StaticScriptIds.HotfixRollupService;
                }
                else
                {
                    scriptId = (long)StaticScriptIds.InstallRollupService;
                }

                // Create, assign, then save: the agent is assigned before SaveSchedule so the
                // assignment is part of what gets saved.
                IScheduledEvent scheduledEvent = SchedulerFactory.Instance.CreateRunNowScript(scriptId);
                scheduledEvent.AssignToAgent(agentGuid);
                scheduledEvent.SaveSchedule();
                
                response["success"] = true;
            }
            catch (Exception)
            {
                response["success"] = false;
            }

            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(response));
        }
    }
}
