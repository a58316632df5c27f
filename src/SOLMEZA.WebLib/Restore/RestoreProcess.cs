/*
 * Starts a restore from online backup. The restore request is saved as restore.json for the agent
 * whose data is restored. The code then logs who started the restore, and schedules a run-now
 * endpoint task on the agent that performs it. When those two agents differ, the running agent
 * acts as a proxy: the source agent must have SOLMEZA installed and an AWS session key, and the
 * script gets guest restore switches naming the source agent.
 */
using System;
using System.Collections.Generic;
using Valtania.Diagnostics;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.Utility.Globalization;
using SOLMEZA.WebLib.Object;
using Newtonsoft.Json;

namespace SOLMEZA.WebLib.Restore
{

    public class RestoreProcess
    {
        public string BackedUpAgentGuid { get; set; }

        public RestoreFileSelection FilesToRestore { get; set; }


        // fileSelection defines what needs to be restored and to where.
        // types of restore operations :
        //  File -> File
        //  File -> VM
        public void StartRestore(string agentGuid)
        {
            // This check runs before the try block, so whatever it raises is not wrapped in
            // RestoreError.
            Contract.Assert( !string.IsNullOrEmpty( BackedUpAgentGuid ),
                             "Backed Up Agent Guid not valid" );

            try
            {
                // Setting the source agent first makes Save write restore.json into that agent's
                // restore-set folder rather than the proxy's.
                FilesToRestore.AgentGuid = BackedUpAgentGuid;
                FilesToRestore.Save();

                string parameters = string.Empty;

                string restoreType = "-r";

                // Example: agentGuid A and BackedUpAgentGuid B give restoreType "-gor" and
                // guestParameters "-ga B". When both are A, the values stay "-r" and an empty
                // string.
                if( agentGuid != BackedUpAgentGuid )
                {
                    // agentGuid is the proxy agent.
                    // BackedUpAgentGuid is the agent whose backed up data is restored.

                    SolmezaAgentSettings backedupAgentSettings = new SolmezaAgentSettings( BackedUpAgentGuid );

                    Contract.Assert( backedupAgentSettings.SolmezaInstalled == SolmezaAgentSettings.InstallState.Installed,
                                     "SOLMEZA must be installed on this agent" );
                    Contract.Assert( !string.IsNullOrEmpty( backedupAgentSettings.AWSSessionKey ),
                                     "AWS Session Key not valid" );

                    parameters = $"-ga {BackedUpAgentGuid}";
                    restoreType = "-gor";
                }

                // These name/value pairs are serialized to JSON and passed as the ScriptVariables
                // entry of the scheduler data.
                var variables = new List<Variable>
                {
                new Variable {Name = "restoreType", Value = restoreType},
                new Variable {Name = "guestParameters", Value = parameters},
                new Variable {Name = "restoreAgentGuid", Value = BackedUpAgentGuid},

                };

                int sessionId = VSASession.GetSessionId();

                // we need to know the current admin's name.
                AdminInfo admin = AdminInfo.GetLoggedInAdminInfo( sessionId );

                string details;
                if( BackedUpAgentGuid != agentGuid )
                {
                    details = Xlate.Format( "Admin {0} initiated a restore operation, data source was from {1}.",
                                                admin.Name,
                                                new AgentName( BackedUpAgentGuid ).DisplayName );
                }
                else
                {
                    details = Xlate.Format( "Admin {0} initiated a restore operation.",
                                                admin.Name );
                }

                // The entry is logged against agentGuid, the agent running the restore, even when
                // the data comes from another agent.
                ConfigLog.AddEntry( agentGuid, details );

                // Joined with semicolons, this gives for example
                // "AgentGuid=A;StartType=Manual;Action=Restore;AdminId=…;SessionId=…;ScriptVariables=[…]".
                string[] data =
                {
                    string.Format("AgentGuid={0}", agentGuid),
                    "StartType=Manual",
                    "Action=Restore",
                    string.Format("AdminId={0}", admin.ID),
                    string.Format("SessionId={0}", sessionId),
                    string.Format("ScriptVariables={0}", JsonConvert.SerializeObject(variables)),
                };

                var schedulerData = new EndpointSchedulerData
                {
                    Endpoint = "OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupRestoreTask",
                    Description = "Restore from Online Backup",
                    Data = string.Join(";", data)
                };
                // The run-now event targets the ManualOnlineBackupRestoreTask endpoint and is
                // assigned to agentGuid before it is saved.
                IScheduledEvent evt = SchedulerFactory.Instance.CreateRunNowEndpoint( schedulerData );

                evt.AssignToAgent( agentGuid );
                evt.SaveSchedule();
            }
            catch( Exception ex )
            {
                // Any failure inside the try block is rethrown as RestoreError, with the cause as
                // the inner exception. This includes the proxy agent checks, a failed save of
                // restore.json and scheduling errors.
                throw new RestoreError( "Failed to Start Restore Process", ex );
            }
        }
    }
}
