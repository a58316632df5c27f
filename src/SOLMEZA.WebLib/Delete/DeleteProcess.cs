/*
 * Queues a run-now delete task on the scheduler for one agent. The task data is a semicolon-joined
 * list of key=value pairs holding the agent, the logged-in admin and session ids, and a JSON list
 * of script variable overrides.
 */
using Newtonsoft.Json;
using Pridavex.SB.VSAInterop.Admin;
using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;
using Pridavex.SB.VSAInterop.Scheduler;
using SOLMEZA.WebLib.Object;
using SOLMEZA.WebLib.Scripts;
using System;
using System.Collections.Generic;

namespace SOLMEZA.WebLib.Delete
{
    public class DeleteProcess
    {
        public DeleteFileSelection FilesToDelete { get; set; }

        public void StartDelete(string agentGuid)
        {
            int sessionId = Pridavex.SB.VSAInterop.Admin.VSASession.GetSessionId();
            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo(sessionId);

            // Serialized to JSON as the ScriptVariables entry, so the delete endpoint receives
            // restoreType set to "-d".
            var variablesToOverride = new List<Variable>
            {
                new Variable { Name = "restoreType", Value = "-d",}
            };

            string[] scriptParams =
			{
				string.Format("AgentGuid={0}", agentGuid),
				string.Format("StartType=Manual"),
				string.Format("Action=Delete"),
				string.Format("AdminId={0}", admin.ID),
				string.Format("SessionId={0}", sessionId),
                string.Format("ScriptVariables={0}", JsonConvert.SerializeObject(variablesToOverride))
			};

            // schedule the event
            IScheduledEvent backupScheduledEvent = SchedulerFactory.Instance.CreateRunNowEndpoint(new EndpointSchedulerData
            {
                Endpoint = "OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupDeleteTask",
                Description = "Delete from Online Backup",
                Data = string.Join(";", scriptParams),
            });

            // The event is assigned to this agent before SaveSchedule, so the saved event targets
            // it.
            backupScheduledEvent.AssignToAgent(agentGuid);
            backupScheduledEvent.SaveSchedule();
        }
    }
}
