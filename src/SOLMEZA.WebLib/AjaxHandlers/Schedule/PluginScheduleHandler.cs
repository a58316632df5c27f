/*
 * AJAX endpoints for the online backup schedule tab assign a profile, run a backup now, cancel or
 * change the schedule, read and write an agent's file selection, list schedules and remove
 * settings. The bulk handlers share one pattern. They read select-all and exception-list values
 * from the request, fill the MachChecks table through FilteredTableGenerator, and narrow it with
 * MachChecksFilter calls. They then pass it to scheduler, agent-setting and config-log calls,
 * which take no machine list and act on whatever the table holds at that moment. Because of that
 * shared state, the order of filtering and scheduling in each handler decides which machines each
 * step touches.
 */
namespace SOLMEZA.WebLib.AjaxHandlers.Schedule
{
    using Valtania.Diagnostics;
    using SOLMEZA.WebLib.Object;
    using SOLMEZA.WebLib.Schedule;
    using Newtonsoft.Json;
    using Pridavex.SB.VSAInterop.Admin;
    using Pridavex.SB.VSAInterop.LiveConnectAPI;
    using Pridavex.SB.VSAInterop.Log;
    using Pridavex.SB.VSAInterop.MachineList;
    using Pridavex.SB.VSAInterop.Scheduler;
    using Pridavex.SB.VSAInterop.Security;
    using Pridavex.SB.VSAInterop.Web;
    using Pridavex.Utility.Globalization;
    using System;
    using System.Collections;
    using System.Web;

    public class AssignProfile : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                VSASession.GetSessionId(),
                FunctionAccess.TabId.v_pridavex_online_backup,
                FunctionAccess.FunctionId.KoApiSchedule);

            // The comparison ignores case, so "TRUE" or "true" selects all, while a missing field
            // (null) or any other text gives false.
            bool selAllFlag = string.Compare(context.Request["selAllFlag"], "true", true) == 0;
            string exceptList = context.Request["exceptList"];
            // A missing or malformed profileGuid throws here, before any operator runs, and this
            // handler has no catch around it.
            Guid profileGuid = new Guid(context.Request["profileGuid"]);

            AssignProfileOperator assignProfileOp = new AssignProfileOperator(selAllFlag, exceptList, profileGuid);
            // The client receives only this boolean, not a Hashtable.
            bool result = assignProfileOp.Operate();

            // Serialize the object into JSON as result 
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(result));
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    public class BackupNow : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            int sessionId = VSASession.GetSessionId();
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                sessionId,
                FunctionAccess.TabId.v_pridavex_online_backup,
                FunctionAccess.FunctionId.KoApiSchedule);

            bool selAllFlag = string.Compare(context.Request["selAllFlag"], "true", true) == 0;
            string exceptList = context.Request["exceptList"];

            // Setup the MachChecks table with all the machines that we are going to operate on
            // After this call, the MachChecks table will be filled.
            FilteredTableGenerator.SetupMachChecksTable(selAllFlag, exceptList);

            // Remove/Count machines without profiles
            int unassignedMachinesCount = MachChecksFilter.FilterMachinesWithoutAProfile();
            // Each filter both removes machines from the table and returns how many it removed, so
            // the counts must be captured in this order, before the next filter changes the table.
            int noBackupNowOnCDPMachineCount = MachChecksFilter.FilterMachinesWithCDP();
            // The count from this filter is discarded; the machines are still removed before
            // scheduling.
            MachChecksFilter.FilterMachinesThatArentInstalled();

            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo(sessionId);
            // The schedule and the config log entries below both rely on the table as narrowed by
            // the three filters above.
            ScheduleBackup.Schedule("Manual", admin.ID, sessionId, false, null);

            ConfigLog.AddEntriesFromFilteredTable(
                Xlate.Format("Admin {0} initiated a backup now request.", admin.Name),
                DateTime.Now);

            Hashtable results = new Hashtable();
            results["unassignedMachineCount"] = unassignedMachinesCount;
            // For example, if 3 selected machines lack a profile and 2 use CDP, the client gets
            // {"unassignedMachineCount":3,"noBackupNowOnCDPMachineCount":2}.
            results["noBackupNowOnCDPMachineCount"] = noBackupNowOnCDPMachineCount;

            // Serialize the object into JSON as result 
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(results));
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    public class CancelSchedule : IHttpHandler
    {
        /// <summary>
        /// The two script IDs come as a pair, enable and disable, and must match the same pair in
        /// ChangeSchedule, since each handler cancels or runs what the other schedules.
        /// </summary>
        private const long EnableContinuousBackupScriptId = 1158L;
        private const long DisableContinuousBackupScriptId = 1159L;

        public void ProcessRequest(HttpContext context)
        {
            int sessionId = VSASession.GetSessionId();
            // The admin is looked up once here and used for the CDP setting at the end, while the
            // log message looks it up again.
            AdminInfo adminInfo = AdminInfo.GetLoggedInAdminInfo(sessionId);
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                sessionId,
                FunctionAccess.TabId.v_pridavex_online_backup,
                FunctionAccess.FunctionId.KoApiSchedule);

            bool selAllFlag = string.Compare(context.Request["selAllFlag"], "true", true) == 0;
            string exceptList = context.Request["exceptList"];

            // Setup the MachChecks table with all the machines that we are going to operate on
            // After this call, the MachChecks table will be filled.
            FilteredTableGenerator.SetupMachChecksTable(selAllFlag, exceptList);

            // Remove machines that aren't installed
            MachChecksFilter.FilterMachinesThatArentInstalled();

            // remove a recurring or manual schedule if one exists
            HermesScheduler.CancelHermesEndpointForAgentsInMachChecksTable("Recurring Online Backup");
            // Both the recurring and the manual endpoint schedules are cancelled for every
            // installed machine in the selection before the table is narrowed for the CDP steps.
            HermesScheduler.CancelHermesEndpointForAgentsInMachChecksTable("Manual Online Backup");
            ConfigLog.AddEntriesFromFilteredTable(
                Xlate.Format("Admin {0} cancelled the online backup schedule.", AdminInfo.GetLoggedInAdminInfo(sessionId).Name),
                DateTime.Now);

            // remove the schedules from machines with and without cdp
            MachChecksFilter.FilterMachinesWithoutCDP();
            // From here on, the table holds only what FilterMachinesWithoutCDP left. Cancelling
            // the enable script, queueing the disable script and turning CDP off therefore apply
            // to that subset, not to the full selection.
            HermesScheduler.CancelScriptForAgentsInMachChecksTable(EnableContinuousBackupScriptId);
            IScheduledEvent scheduledScript = SchedulerFactory.Instance.CreateRunNowScript(DisableContinuousBackupScriptId);
            // Agents must be assigned before SaveSchedule, because assignment reads the current
            // MachChecks table.
            scheduledScript.AssignToAgentsInMachChecks();
            scheduledScript.SessionId = sessionId;
            scheduledScript.SaveSchedule();

            // disable cdp on all the machines
            SolmezaAgentSettings.SetCDPEnabledForMachinesInMachChecks(false, adminInfo);

            // Serialize the object into JSON as result 
            context.Response.ContentType = "application/json";
            // The reply is always true; failures in the steps above surface as exceptions rather
            // than as a false result.
            context.Response.Write(JsonConvert.SerializeObject(true));
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Handles scheduling/rescheduling of Online Backup
    /// </summary>
    public class ChangeSchedule : IHttpHandler
    {
        private const long EnableContinuousBackupScriptId = 1158L;
        private const long DisableContinuousBackupScriptId = 1159L;
        /// <summary>
        /// The recurring endpoint is registered under this name, and its description, "Recurring
        /// Online Backup", is the same text that the cancel calls use to remove it.
        /// </summary>
        private const string RecurringBackupEndpoint = "OnlineBackupConduit.OnlineBackupPlugin.RecurringOnlineBackupTask";

        /// <summary>
        /// These fields carry one request's state between ProcessRequest and the helper methods.
        /// They stay per-request only because IsReusable returns false.
        /// </summary>
        private Hashtable m_response;
        private bool m_shouldSelectAll;
        private string m_exceptionList;
        private int m_sessionId;

        public void ProcessRequest(HttpContext context)
        {
            m_response = new Hashtable();

            m_sessionId = VSASession.GetSessionId();
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                m_sessionId,
                FunctionAccess.TabId.v_pridavex_online_backup,
                FunctionAccess.FunctionId.KoApiSchedule);

            m_shouldSelectAll = MachineListOperator.GetSelectAllFromContext(context);
            m_exceptionList = MachineListOperator.GetExceptionListFromContext(context);

            string scheduleData = context.Request["scheduleData"];
            Contract.Assert(!string.IsNullOrEmpty(scheduleData), "Schedule data not specified");
            // Any occurrence of the exact uppercase text CONTINUOUS sends the request down the
            // continuous path; all other schedule data is treated as a recurring scheduled backup.
            if (scheduleData.IndexOf("CONTINUOUS") >= 0)
            {
                ScheduleContinuousBackup(m_sessionId, scheduleData);
            }
            else
            {
                ScheduleScheduledBackup(m_sessionId, scheduleData);
            }

            // Serialize the object into JSON as result 
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(m_response));
        }

        /// <summary>
        /// Callers rely on this refilling the table from the stored selection and removing machines
        /// that are not installed or have no profile. It also records the removed count under
        /// unassignedMachineCount in the response.
        /// </summary>
        protected void SetupMachChecksForBackups()
        {
            // Setup the MachChecks table with all the machines that we are going to operate on
            // After this call, the MachChecks table will be filled.
            FilteredTableGenerator.SetupMachChecksTable(m_shouldSelectAll, m_exceptionList);

            // Remove machines that aren't installed
            MachChecksFilter.FilterMachinesThatArentInstalled();

            // Remove/Count machines without online backup profiles
            m_response["unassignedMachineCount"] = MachChecksFilter.FilterMachinesWithoutAProfile();
        }

        protected void ScheduleContinuousBackup(int sessionId, string scheduleData)
        {
            SetupMachChecksForBackups();

            // The continuous marker is swapped for ONCE before the data reaches the scheduler. For
            // example, "...CONTINUOUS..." becomes "...ONCE...", and that data is used to schedule
            // the enable script.
            scheduleData = scheduleData.Replace("CONTINUOUS", "ONCE");

            // Disable any existing schedule 
            HermesScheduler.CancelScriptForAgentsInMachChecksTable(DisableContinuousBackupScriptId);
            // Existing disable-script runs and both backup endpoint schedules are cancelled first,
            // so the machines are left with only the continuous setup created below.
            HermesScheduler.CancelHermesEndpointForAgentsInMachChecksTable("Recurring Online Backup");
            HermesScheduler.CancelHermesEndpointForAgentsInMachChecksTable("Manual Online Backup");

            // create a recurring scheduler to run the enable cdp script using the scheduler data
            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo(sessionId);
            IScheduledEvent scheduledScript = SchedulerFactory.Instance.CreateRecurringScript(EnableContinuousBackupScriptId, scheduleData);
            scheduledScript.AssignToAgentsInMachChecks();
            scheduledScript.Admin = admin;
            scheduledScript.SessionId = sessionId;
            // The admin and session are set before SaveSchedule so that the saved schedule carries
            // them.
            scheduledScript.SaveSchedule();

            // enable cdp
            SolmezaAgentSettings.SetCDPEnabledForMachinesInMachChecks(true, admin);

            ConfigLog.AddEntriesFromFilteredTable(
                Xlate.Format("Admin {0} configured continuous online backup.", admin.Name),
                DateTime.Now);
        }

        /// <summary>
        /// The table is built twice here. The first pass is narrowed by the CDP filter so that the
        /// continuous backup can be torn down on that subset. SetupMachChecksForBackups then
        /// rebuilds it from the same selection before the recurring endpoint is assigned.
        /// </summary>
        protected void ScheduleScheduledBackup(int sessionId, string scheduleData)
        {
            // Setup the MachChecks table with all the machines that we are going to operate on
            // After this call, the MachChecks table will be filled.
            FilteredTableGenerator.SetupMachChecksTable(m_shouldSelectAll, m_exceptionList);

            // remove the schedules from machines with cdp on
            MachChecksFilter.FilterMachinesWithoutCDP();

            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo(sessionId);

            // cancel continuous backup for machines with cdp
            HermesScheduler.CancelScriptForAgentsInMachChecksTable(EnableContinuousBackupScriptId);
            // Continuous backup is switched off by cancelling the enable script and queueing the
            // disable script to run now, both on the narrowed table.
            IScheduledEvent scheduledScript = SchedulerFactory.Instance.CreateRunNowScript(DisableContinuousBackupScriptId);
            scheduledScript.AssignToAgentsInMachChecks();
            scheduledScript.Admin = admin;
            scheduledScript.SessionId = sessionId;
            scheduledScript.SaveSchedule();

            // disable cdp on all the machine 
            SolmezaAgentSettings.SetCDPEnabledForMachinesInMachChecks(false, admin);

            // This must follow the CDP steps, because it replaces the narrowed table. The
            // unassigned count it writes reflects the rebuilt selection.
            SetupMachChecksForBackups();

            // define the parameters
            string[] paramList = new string[]
            {
                "AgentGuid=#GETVARGUID#",
                "StartType=Scheduled",
                "Action=Backup",
                string.Format("AdminId={0}", admin.ID),
                string.Format("SessionId={0}", sessionId)
            };

            // The parameters are joined with semicolons, for example
            // "AgentGuid=#GETVARGUID#;StartType=Scheduled;Action=Backup;AdminId=7;SessionId=42",
            // with the AgentGuid placeholder left as literal text.
            EndpointSchedulerData data = new EndpointSchedulerData
            {
                Endpoint = RecurringBackupEndpoint,
                Description = "Recurring Online Backup",
                Data = string.Join(";", paramList)
            };

            IScheduledEvent scheduledEndpoint = SchedulerFactory.Instance.CreateRecurringEndpoint(data, scheduleData);
            scheduledEndpoint.AssignToAgentsInMachChecks();
            scheduledEndpoint.SaveSchedule();

            ConfigLog.AddEntriesFromFilteredTable(
                Xlate.Format("Admin {0} changed the online backup schedule.", admin.Name),
                DateTime.Now);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    public class ChangeTaskFiles : SessionAwareHandlerBase
    {
        /// <summary>
        /// The tab-level function check runs first; the per-agent check follows once the agent guid
        /// has been read.
        /// </summary>
        public override void ProcessRequest(HttpContext context)
        {
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                VSASession.GetSessionId(),
                FunctionAccess.TabId.v_pridavex_online_backup,
                FunctionAccess.FunctionId.KoApiSchedule);

            // hash table to store the results
            Hashtable results = new Hashtable();

            try
            {
                // get the agentGuid and check user can access
                string agentGuid = context.Request.Params["agentGuid"];
                // The agent check runs before the posted selection is parsed or saved.
                AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid, false);

                // get the file data
                string fileSelectText = context.Request.Params["fileSelection"];
                FileSelection fileSelection = SolmezaFactory.Instance.Create<FileSelection>(fileSelectText);
                // The agent guid from the request is assigned after parsing, so it replaces any
                // agent the posted text named.
                fileSelection.AgentGuid = agentGuid;
                fileSelection.Save();

                ConfigLog.AddEntry(
                    agentGuid,
                    Xlate.Format("Admin {0} modified the file selection settings.", AdminInfo.GetLoggedInAdminInfo().Name));

                results["success"] = true;
            }
            catch (Exception e)
            {
                results["success"] = false;
                results["msg"] = e.Message;
            }

            // Serialize the object into JSON as result 
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(results));
        }
    }

    /// <summary>
    /// The overrides choose the tab and function used for access and return a new SchedulerList on
    /// each read of Listing.
    /// </summary>
    public class GetSOLMEZASchedules : MachineListHandler
    {
        protected override FunctionAccess.TabId TabId
        {
            get
            {
                return FunctionAccess.TabId.v_pridavex_online_backup;
            }
        }

        protected override FunctionAccess.FunctionId FunctionId
        {
            get
            {
                return FunctionAccess.FunctionId.KoApiSchedule;
            }
        }

        protected override MachineListing Listing
        {
            get
            {
                return new SchedulerList();
            }
        }
    }

    public class GetTaskFiles : SessionAwareHandlerBase
    {
        public override void ProcessRequest(HttpContext context)
        {
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                VSASession.GetSessionId(),
                FunctionAccess.TabId.v_pridavex_online_backup,
                FunctionAccess.FunctionId.KoApiSchedule);

            // hash table to store the results
            Hashtable results = new Hashtable();

            try
            {
                // ensure user can access the agentGuid
                string agentGuid = context.Request.Params["agentGuid"];
                AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid, false);

                // load the file selection data
                FileSelection selection = new FileSelection() { AgentGuid = agentGuid };
                // Load is called after AgentGuid is set, because the agent guid is the only key
                // given to the selection.
                selection.Load();

                // The loaded selection is nested under the key results, not under the key
                // selection.
                results["results"] = selection;
                results["success"] = true;
            }
            catch (Exception e)
            {
                results["success"] = false;
                results["msg"] = e.Message;
            }

            // Serialize the object into JSON as result 
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(results));
        }
    }

    public class RemoveSettings : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                VSASession.GetSessionId(),
                FunctionAccess.TabId.v_pridavex_online_backup,
                FunctionAccess.FunctionId.KoApiSchedule);

            bool selAllFlag = MachineListOperator.GetSelectAllFromContext(context);
            string exceptList = MachineListOperator.GetExceptionListFromContext(context);

            // Each flag is compared ignoring case, and a missing flag counts as false. With
            // neither flag set, nothing runs and the reply is true.
            bool removeProfile = string.Compare(context.Request["removeProfile"], "true", true) == 0;
            bool removeFileSelection = string.Compare(context.Request["removeFileSelection"], "true", true) == 0;

            bool result = true;

            if (removeProfile)
            {
                // remove the assigned profile from the selection
                RemoveAssignedProfileOperator rapOp = new RemoveAssignedProfileOperator(selAllFlag, exceptList);
                // The result stays true only while every requested operation succeeds. A failed
                // profile removal does not stop the file-selection removal from running.
                result = rapOp.Operate() ? result : false;
            }

            if (removeFileSelection)
            {
                // remove the file selection.
                RemoveFileSelectionOperator rfsOp = new RemoveFileSelectionOperator(selAllFlag, exceptList);
                result = rfsOp.Operate() ? result : false;
            }

            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(result));
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
