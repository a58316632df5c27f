/*
 * Reacts to continuous data protection update events from an agent. After checking the event type
 * id, agent GUID and source version, it reads the agent's SOLMEZA settings. If CDP is enabled, it
 * schedules a hotfix script when the server-side service DLL version differs from the agent's. It
 * then starts a backup unless one is already running. If CDP is disabled, it schedules the
 * uninstall script. Any error other than Failed is wrapped in Failed.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using Valtania.Diagnostics;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.EventReceiver;
using Pridavex.SB.VSAInterop.Scheduler;
using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;
using SOLMEZA.WebLib.Billing;
using SOLMEZA.WebLib.Scripts;

namespace SOLMEZA.WebLib.EventHandlers
{
    public class ContinuousDataProtectionUpdate : IEventHandler
    {
        /// <summary>
        /// Only events carrying this type id are handled; any other type fails with "Unknown Event
        /// Type".
        /// </summary>
        private static readonly Guid CDP_UPDATE_EVENT_TYPE_GUID = Guid.Parse("5E78A618-DF5B-4f56-941F-72068D946ADE");

        [CoverageExclude]
        public class Failed : Exception 
        {
            public Failed(string message)
                : base(message)
            {}

            public Failed(string message, Exception innerException)
                : base(message, innerException)
            { }
        }

        public void HandleEvent(Event receivedEvent)
        {
            try
            {
                if (receivedEvent.EventType != CDP_UPDATE_EVENT_TYPE_GUID)
                    throw new Failed("Unknown Event Type");

                if (String.IsNullOrEmpty(receivedEvent.AgentGuid))
                    throw new Failed("No AgentGuid specified");

                if (String.IsNullOrEmpty(receivedEvent.SourceVersion))
                    throw new Failed("No SourceVersion specified");

                SolmezaAgentSettings solmezaSettings = new SolmezaAgentSettings(receivedEvent.AgentGuid);
                if (solmezaSettings.CDPEnabled)
                {
                    CheckForHotfix(receivedEvent.AgentGuid, receivedEvent.SourceVersion);
                    // The backup is skipped while a SOLMEZA job is recorded as running for the
                    // agent, so repeated update events do not stack backups.
                    if (!SolmezaProgress.IsRunning(receivedEvent.AgentGuid))
                    {
                        FireBackup(receivedEvent.AgentGuid);
                    }
                }
                else
                {
                    // Each scheduled script is assigned to this agent, flagged as run by the
                    // system, and only takes effect once SaveSchedule is called.
                    IScheduledEvent cdpDisableScript =
                        SchedulerFactory.Instance.CreateRunNowScript((long)StaticScriptIds.SOLMEZAUninstallCDP);
                    cdpDisableScript.AssignToAgent(receivedEvent.AgentGuid);
                    cdpDisableScript.IsRunBySystem = true;
                    cdpDisableScript.SaveSchedule();
                }
            }
            catch (Failed)
            {
                // Failed is rethrown as it is, so validation messages keep their text instead of
                // being wrapped.
                throw;
            }
            catch (Exception e)
            {
                throw new Failed("HandleEvent() Failed", e);
            }
        }

        /// <summary>
        /// Nothing is scheduled when the DLL is absent from the server's hidden SOLMEZA folder.
        /// </summary>
        protected void CheckForHotfix(string agentGuid, string agentSideCDPVersion)
        {
            string cdpAgentFilePath = Path.Combine(
                Path.Combine(KServerPath.VSAHiddenFilesPath, "SOLMEZA"),
                "ContinuousDataProtectionService.dll");

            if (File.Exists(cdpAgentFilePath))
            {
                FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(cdpAgentFilePath);

                // The versions are compared as strings, so any difference, older or newer,
                // schedules the hotfix script.
                if (fileInfo.FileVersion != agentSideCDPVersion)
                {
                    IScheduledEvent onTheFlyHotfixScript = 
                        SchedulerFactory.Instance.CreateRunNowScript((long)StaticScriptIds.SOLMEZAHotfixCDP);
                    onTheFlyHotfixScript.AssignToAgent(agentGuid);
                    onTheFlyHotfixScript.IsRunBySystem = true;
                    onTheFlyHotfixScript.SaveSchedule();
                }
            }
        }

        /// <summary>
        /// The backup is tied to the agent's assigned profile and recorded as a scheduled backup
        /// job.
        /// </summary>
        protected void FireBackup(string agentGuid)
        {
            var solmezaAgentProfile = SolmezaProfileAssignment.Load(agentGuid);
            var assignedProfileGuid = solmezaAgentProfile.AssignedProfileGuid;

            SolmezaProgress solmezaProgress = new SolmezaProgress
            {
                AgentGuid = agentGuid,
                JobType = JobType.Backup,
                StartType = StartType.Scheduled,
                ProfileGuid = assignedProfileGuid
            };
            // The progress record is saved first because its returned Guid is passed to the script
            // as processInstance.
            Guid processInstance = solmezaProgress.Save();

            List<Variable> variablesAdded = new List<Variable>();
            // The billing session key comes from the shared BillingService with the default
            // expiration, so a billing failure here ends up wrapped in Failed.
            variablesAdded.AddRange(new[] {
                new Variable { Name = "billingSessionKey", Value = BillingService.Instance.GetEncryptedAgentSessionKey(agentGuid) },
                new Variable { Name = "processInstance", Value = processInstance.ToString() }
            });

            IScheduledEvent fireBackup = SchedulerFactory.Instance.CreateRunNowScript((long)StaticScriptIds.KOBCDPBackup);
            fireBackup.AssignToAgent(agentGuid);
            fireBackup.IsRunBySystem = true;
            fireBackup.Variables = variablesAdded;
            fireBackup.SaveSchedule();
        }
    }
}
