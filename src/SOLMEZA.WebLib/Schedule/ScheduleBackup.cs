/*
 * Creates a run-now manual backup event and saves it. The event's data is semicolon-joined
 * key=value pairs, and it is assigned either to one agent or to the agents picked by machine
 * checks.
 */
using Pridavex.SB.VSAInterop.Scheduler;
using System;
using System.Linq;

namespace SOLMEZA.WebLib.Schedule
{
    public class ScheduleBackup
    {
        public static void Schedule(string backupType, int adminId, int sessionId, bool saveToSingleMachine, string agentGuid)
        {
            // AgentGuid is the literal #GETVARGUID# placeholder; the agentGuid argument is used
            // only for assignment below.
            string[] backupScriptParams =
			{
				"AgentGuid=#GETVARGUID#",
				string.Format("StartType={0}", backupType),
				"Action=Backup",
				string.Format("AdminId={0}", adminId),
				string.Format("SessionId={0}", sessionId),
			};

            // schedule the event
            IScheduledEvent backupScheduledEvent = SchedulerFactory.Instance.CreateRunNowEndpoint(new EndpointSchedulerData
            {
                Endpoint = "OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupTask",
                Description = "Manual Online Backup",
                Data = string.Join(";", backupScriptParams),
            });

            // When this is false, agentGuid is ignored and the machine-check selection decides the
            // targets.
            if (saveToSingleMachine)
            {
                backupScheduledEvent.AssignToAgent(agentGuid);
            }
            else
            {
                backupScheduledEvent.AssignToAgentsInMachChecks();
            }

            backupScheduledEvent.SaveSchedule();
        }
    }
}
