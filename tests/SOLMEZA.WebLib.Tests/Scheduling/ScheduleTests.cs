/*
 * Checks the schedule handlers. Changing the schedule to a recurrence writes recurring backup
 * endpoint events for agents with a profile. A CONTINUOUS schedule replaces them with the script
 * 1158 event and turns CDP on. Cancelling removes the events, turns CDP off and logs every agent.
 * The schedule list reports each agent's earliest next run and its recurrence text. Every call
 * posts as Mary with all agents selected.
 */
using System;
using Newtonsoft.Json.Linq;
using SOLMEZA.WebLib.BackupStatus;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Scheduling
{
    [Collection("Scheduling site")]
    public class ScheduleTests : ResetTests<SchedulingSite>
    {
        private const string Handlers = "/SOLMEZA/ASPx/AjaxHandlers/Schedule/";
        /// <summary>
        /// Every 2 days from 2030-01-02 10:30, which gives intervalSeconds 172800.
        /// </summary>
        private const string Daily = "{\"recurrenceType\":\"DAILY\",\"recurringDaysInterval\":\"2\",\"startDate\":\"2030-01-02\",\"startTime\":\"10:30\"}";
        private const string Continuous = "{\"recurrenceType\":\"CONTINUOUS\",\"startDate\":\"2030-01-02\",\"startTime\":\"10:30\"}";
        /// <summary>
        /// Ordered by agent and then rowDesc, so an agent with both a manual and a recurring event
        /// always lists the manual one first.
        /// </summary>
        private const string Events = "SELECT CONVERT(varchar(26), agentGuid), rowDesc, scriptId, endpoint, intervalSeconds FROM Hermes.Event ORDER BY agentGuid, rowDesc";
        public ScheduleTests(SchedulingSite site) : base(site) { }

        /// <summary>
        /// exceptList=%2C decodes to a lone comma, so no agent is excepted. A null scheduleData
        /// leaves the parameter out, as the cancel calls here do.
        /// </summary>
        private string Post(string handler, string scheduleData)
        {
            return m_site.Call(Handlers + handler, SchedulingSite.Mary, "", "selAllFlag=true&exceptList=%2C" + (scheduleData == null ? "" : "&scheduleData=" + Uri.EscapeDataString(scheduleData)));
        }

        [Fact]
        public void ChangeScheduleEndsContinuousBackupAndSchedulesARecurringBackupOnInstalledAgentsWithAProfile()
        {
            // One agent, 333, has no profile; it is counted as unassigned and gets no event.
            Assert.Equal("{\"unassignedMachineCount\":1}", Post("ChangeSchedule.ashx", Daily));

            // scriptId is empty on endpoint events.
            Assert.Equal(new[] { "111|Recurring Online Backup||OnlineBackupConduit.OnlineBackupPlugin.RecurringOnlineBackupTask|172800",
                "222|Recurring Online Backup||OnlineBackupConduit.OnlineBackupPlugin.RecurringOnlineBackupTask|172800" }, m_site.Rows(Events));
            // Only 222 receives an assignment of script 1159. Afterwards both agents have
            // cdpEnabled False.
            Assert.Equal(new[] { "222|1159|mary" }, m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), scriptId, actionAdmin FROM scriptAssignment"));
            Assert.Equal(new[] { "111|False", "222|False" }, m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), cdpEnabled FROM solmezaAgentSettings WHERE agentGuid IN (111, 222)"));
            Assert.Equal(new[] { "111|Admin mary changed the online backup schedule.", "222|Admin mary changed the online backup schedule." },
                m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), description FROM configLog ORDER BY agentGuid"));
        }

        [Fact]
        public void AChangedScheduleReplacesTheAgentsRecurringBackupAndKeepsItsManualOne()
        {
            Post("ChangeSchedule.ashx", Daily);
            m_site.Hermes.Db.Execute("INSERT INTO Hermes.Event (agentGuid, rowDesc, endpoint, nextRunTime) VALUES (111, 'Manual Online Backup', 'OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupTask', '2029-06-01 08:00:00')");

            // MONTHLY every 1 month gives intervalSeconds 2592000 (30 × 86400). The inserted
            // manual event keeps its empty interval and survives the change.
            Post("ChangeSchedule.ashx", "{\"recurrenceType\":\"MONTHLY\",\"recurringMonthsInterval\":\"1\",\"monthDay\":\"15\",\"startDate\":\"2030-01-02\",\"startTime\":\"10:30\"}");

            Assert.Equal(new[] { "111|Manual Online Backup||OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupTask|",
                "111|Recurring Online Backup||OnlineBackupConduit.OnlineBackupPlugin.RecurringOnlineBackupTask|2592000",
                "222|Recurring Online Backup||OnlineBackupConduit.OnlineBackupPlugin.RecurringOnlineBackupTask|2592000" }, m_site.Rows(Events));
            JArray machines = (JArray)JObject.Parse(m_site.Call(Handlers + "GetSOLMEZASchedules.ashx", SchedulingSite.Mary))["machines"];
            // machines[1] is agent 222, whose only event is the monthly one.
            Assert.Equal("1 Month on day 15 of the month", (string)machines[1]["backupRecurrence"]);
        }

        [Fact]
        public void ContinuousScheduleReplacesTheBackupEventsByTheEnableCdpScriptAndTurnsCdpOn()
        {
            Post("ChangeSchedule.ashx", Daily);
            m_site.Hermes.Db.Execute("DELETE FROM configLog");

            Assert.Equal("{\"unassignedMachineCount\":1}", Post("ChangeSchedule.ashx", Continuous));

            // The backup events become the SOLMEZAInstallCDP event for script 1158, with no
            // endpoint or interval. Their calendar rows have recurrence type ONCE.
            Assert.Equal(new[] { "111|SOLMEZAInstallCDP|1158||", "222|SOLMEZAInstallCDP|1158||" }, m_site.Rows(Events));
            Assert.Equal(new[] { "111|ONCE", "222|ONCE" }, m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), recurrenceType FROM orgCalendarSchedule ORDER BY agentGuid"));
            Assert.Equal(new[] { "111|True", "222|True" }, m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), cdpEnabled FROM solmezaAgentSettings WHERE agentGuid IN (111, 222)"));
            Assert.Equal(new[] { "111|Admin mary configured continuous online backup.", "222|Admin mary configured continuous online backup." },
                m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), description FROM configLog ORDER BY agentGuid"));
        }

        [Fact]
        public void CancelScheduleRemovesTheBackupEventsAndDisablesCdpLoggingEachInstalledAgent()
        {
            Post("ChangeSchedule.ashx", Daily);
            // Clears the log and assignments and turns CDP on for 222, so the cancel's effects can
            // be seen on their own.
            m_site.Hermes.Db.Execute("DELETE FROM configLog; DELETE FROM scriptAssignment; UPDATE solmezaAgentSettings SET cdpEnabled = 1 WHERE agentGuid = 222");

            Assert.Equal("true", Post("CancelSchedule.ashx", null));

            Assert.Empty(m_site.Rows(Events));
            // Agent 222, whose cdpEnabled was 1, gets a script 1159 assignment and ends with
            // cdpEnabled False.
            Assert.Equal(new[] { "222|1159" }, m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), scriptId FROM scriptAssignment"));
            Assert.Equal(new[] { "222|False" }, m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), cdpEnabled FROM solmezaAgentSettings WHERE agentGuid = 222"));
            // All three agents are logged, including 333, which had no events.
            Assert.Equal(new[] { "111|Admin mary cancelled the online backup schedule.", "222|Admin mary cancelled the online backup schedule.",
                "333|Admin mary cancelled the online backup schedule." },
                m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), description FROM configLog ORDER BY agentGuid"));
        }

        [Fact]
        public void CancelScheduleAlsoRemovesTheContinuousBackupSchedule()
        {
            Post("ChangeSchedule.ashx", Continuous);

            Assert.Equal("true", Post("CancelSchedule.ashx", null));

            Assert.Empty(m_site.Rows(Events));
            Assert.Equal(new[] { "111|False", "222|False" }, m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), cdpEnabled FROM solmezaAgentSettings WHERE agentGuid IN (111, 222)"));
        }

        [Fact]
        public void ScheduleListShowsTheNextRunAndTheRecurrenceOfEachInstalledAgent()
        {
            Post("ChangeSchedule.ashx", Daily);
            // With CDP on, 222 is listed as Continuous even though its Hermes event is the daily
            // one.
            m_site.Hermes.Db.Execute("UPDATE solmezaAgentSettings SET cdpEnabled = 1 WHERE agentGuid = 222");

            JArray machines = (JArray)JObject.Parse(m_site.Call(Handlers + "GetSOLMEZASchedules.ashx", SchedulingSite.Mary))["machines"];

            // Next runs are compared to the minute. Agent 333 has a null next run and no profile,
            // so both show as empty.
            Assert.Equal(new[] { "111|2030-01-02 10:30|2 Days|P", "222|2030-01-02 10:30|Continuous|P", "333||Backup Not Scheduled|" },
                Array.ConvertAll(machines.ToObject<JObject[]>(), m => string.Join("|", (string)m["agentGuid"],
                    m["backupNextRunTime"].Type == JTokenType.Null ? "" : ((DateTime)m["backupNextRunTime"]).ToString("yyyy-MM-dd HH:mm"),
                    (string)m["backupRecurrence"], (string)m["profileName"])));
        }

        [Fact]
        public void NextBackupIsTheEarliestScheduledRun()
        {
            Post("ChangeSchedule.ashx", Daily);
            m_site.Hermes.Db.Execute("INSERT INTO Hermes.Event (agentGuid, rowDesc, endpoint, nextRunTime) VALUES (111, 'Manual Online Backup', 'OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupTask', '2029-06-01 08:00:00')");

            JArray machines = (JArray)JObject.Parse(m_site.Call(Handlers + "GetSOLMEZASchedules.ashx", SchedulingSite.Mary))["machines"];
            // The manual run on 2029-06-01 comes before the recurring start on 2030-01-02, so it
            // is the reported next backup.
            Assert.Equal(new DateTime(2029, 6, 1, 8, 0, 0), (DateTime)machines[0]["backupNextRunTime"]);
            // AgentBackupStatus.GetStatus must report the same earliest run as the list handler.
            Assert.Equal(new DateTime(2029, 6, 1, 8, 0, 0), AgentBackupStatus.GetStatus("111", 0)["nextBackupScheduled"]);
        }
    }
}
