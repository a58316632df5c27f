/*
 * Exercises the per-agent handlers of the status site against the agents StatusSite seeds. Each
 * test calls a handler through m_site.Call with a session and a query, then checks the JSON it
 * answers and the rows it left in scriptAssignment, scriptPromptVars and configLog. Fetching a log
 * takes two handlers. The first queues an agent procedure and names the path where the upload will
 * land. The second answers ready false while that procedure's assignment row still exists, and
 * only then reads the file.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Status
{
    /// <summary>One agent's backup status, logs, INI files and rollup service.</summary>
    [Collection("Status site")]
    public class AgentTests : ResetTests<StatusSite>
    {
        /// <summary>
        /// Scheduled agent procedures as agent|scriptId|actionAdmin in insertion order. Tests read
        /// these rows to see which procedure a handler queued and under whose name.
        /// </summary>
        private const string Scripts = "SELECT CONVERT(varchar(26), agentGuid), scriptId, actionAdmin FROM scriptAssignment ORDER BY id";
        public AgentTests(StatusSite site) : base(site) { }

        /// <summary>
        /// Sam's scope is group g, so 222 (mac2.h, group h) lies outside it, and a call with no
        /// session is refused even for 111.
        /// </summary>
        [Theory]
        [InlineData("AjaxHandlers/Logs/GetBackupLogsData.ashx", "")]
        [InlineData("AjaxHandlers/GetAgentExceptionLog.ashx", "&taskId=7")]
        [InlineData("AjaxHandlers/GetExceptionLogFileContents.ashx", "&scriptId=1166&logFilePath=x")]
        [InlineData("AjaxHandlers/GetAgentSuccessLog.ashx", "&taskId=7")]
        [InlineData("AjaxHandlers/GetSuccessLogFileContents.ashx", "&scriptId=1173&logFilePath=x")]
        [InlineData("AjaxHandlers/GetAgentLogs.ashx", "")]
        [InlineData("AjaxHandlers/PushIniFiles.ashx", "")]
        [InlineData("AjaxHandlers/Schedule/InstallRollup.ashx", "")]
        public void AgentHandlersRefuseAnAgentOutsideTheCallersScope(string handler, string query)
        {
            // (under Mono a handler's catch block may still add its own failure after the refusal)
            Assert.StartsWith(StatusSite.NoAgentRights, m_site.Call("/SOLMEZA/ASPx/" + handler, StatusSite.Sam, "agentGuid=222" + query));
            // Without a session cookie no admin is found, and the handler gives the agent refusal
            // rather than the page refusal.
            Assert.StartsWith(StatusSite.NoAgentRights, m_site.Call("/SOLMEZA/ASPx/" + handler, null, "agentGuid=111" + query));
            // Nothing was queued or audited, so each handler refuses before doing any of its work.
            Assert.Empty(m_site.Rows(Scripts));
            Assert.Empty(m_site.Rows("SELECT * FROM configLog"));
        }

        [Fact]
        public void AgentStatusShowsTheRunningBackupAndTheJobCounts()
        {
            // Agent 222 has the seeded solmezaProgress row, so inProcess is true and the figures
            // come from that row: 40 percent done, 3000000000 of 7500000000 bytes.
            JObject status = JObject.Parse(m_site.Call("/SOLMEZA/ASPx/BackupStatus/AgentBackupUserPortalStatus.ashx", StatusSite.Mary, "agentGuid=222"));

            // The counts are not limited to one day: 222's two failed jobs show under skipped, and
            // its success from 3 days ago shows as completed.
            Assert.Equal("True|True|Backup|40|3000000000|7500000000|2|1|0", string.Join("|",
                new[] { "success", "inProcess", "jobType", "percentComplete", "currentDataTransferredBytes", "totalDataBytes", "skipped", "completed", "completedWithExceptions" }.Select(k => (string)status[k])));
        }

        [Fact]
        public void AgentStatusOfAnIdleAgentShowsItsNextScheduledBackup()
        {
            // Agent 111 has no progress row, so jobType falls back to the rowDesc of its scheduled
            // Hermes.Event.
            JObject status = JObject.Parse(m_site.Call("/SOLMEZA/ASPx/BackupStatus/AgentBackupUserPortalStatus.ashx", StatusSite.Mary, "agentGuid=111"));

            Assert.Equal("True|False|Recurring Online Backup|1|1|1", string.Join("|",
                new[] { "success", "inProcess", "jobType", "skipped", "completed", "completedWithExceptions" }.Select(k => (string)status[k])));
            // Of the two seeded events, 5 and 29 hours ahead, the earlier one is reported, so the
            // value falls between 4 and 6 hours from now.
            Assert.InRange((DateTime)status["nextBackupScheduled"], DateTime.UtcNow.AddHours(4), DateTime.UtcNow.AddHours(6));
        }

        [Fact]
        public void AgentStatusNeedsTheStatusFunctionAndTheAgentInScope()
        {
            // Sam's role has the funcAccess row 3400101, and while it exists the page is refused
            // even for 111, which is in his own group.
            Assert.Equal(StatusSite.NoRights, m_site.Call("/SOLMEZA/ASPx/BackupStatus/AgentBackupUserPortalStatus.ashx", StatusSite.Sam, "agentGuid=111"));
            // With that row removed the page check passes, and the agent scope check then refuses
            // 222 in group h.
            m_site.Db.Execute("DELETE FROM funcAccess WHERE id = 3400101");
            Assert.Equal(StatusSite.NoAgentRights, m_site.Call("/SOLMEZA/ASPx/BackupStatus/AgentBackupUserPortalStatus.ashx", StatusSite.Sam, "agentGuid=222"));
        }

        [Fact]
        public void BackupLogsListTheAgentsJobsWithTheirErrorsAndLogTheViewing()
        {
            // Mary is master and may read any agent; 222 has three history rows, tasks 4 to 6.
            JObject logs = JObject.Parse(m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/Logs/GetBackupLogsData.ashx", StatusSite.Mary, "agentGuid=222"));

            Assert.True((bool)logs["success"]);
            // Jobs come in task order, and only task 4 has a solmezaError row, so the other two
            // list no error names.
            Assert.Equal(new[] { "Failed|4|AgentWentOffline", "Failed|5|", "Success|6|" },
                logs["details"].Select(d => string.Join("|", d["Status"], d["TaskId"], string.Join(",", d["Errors"].Select(e => (string)e["Name"])))));
            // Viewing the logs writes one configLog line naming both the admin and the agent.
            Assert.Equal(new[] { "222|Admin mary viewed the online backup logs." }, m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), description FROM configLog"));
        }

        [Fact]
        public void ExceptionLogIsAskedOfTheAgentThenReadOnceAndDeletedWhenTheKServerHasIt()
        {
            // Agent 111 is online, so the handler queues the fetch and tells the caller where the
            // upload will appear.
            JObject asked = JObject.Parse(m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/GetAgentExceptionLog.ashx", StatusSite.Mary, "agentGuid=111&taskId=7"));
            // The upload path is the serverInfo userProfiles folder, then the agent id, Audit,
            // SOLMEZA, and a file name carrying the taskId.
            string path = Path.Combine(m_site.UserProfiles, "111", "Audit", "SOLMEZA", "solmeza_exception_7.log");
            Assert.Equal("True|True|" + path, string.Join("|", asked["success"], asked["agentOnline"], asked["eventualLogPath"]));
            // Procedure 1166 is assigned to 111 in mary's name, and the taskId is passed to it as
            // a prompt variable.
            Assert.Equal(new[] { "111|1166|mary" }, m_site.Rows(Scripts));
            Assert.Equal(new[] { "taskId|7" }, m_site.Rows("SELECT varName, varValue FROM scriptPromptVars"));
            string query = "agentGuid=111&scriptId=1166&logFilePath=" + Uri.EscapeDataString(path);
            // While the assignment row exists, the contents handler answers ready false.
            Assert.Equal("{\"ready\":false}", m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/GetExceptionLogFileContents.ashx", StatusSite.Mary, query));

            // the agent has run the procedure: the KServer put its upload in the agent's profile
            m_site.Db.Execute("DELETE FROM scriptAssignment");
            // These steps act as the agent's upload: the assignment is gone and the file sits at
            // the announced path.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<ExceptionLog><Exception><File>C:\\locked.pst</File><Message>In use</Message></Exception></ExceptionLog>");
            // The XML comes back as JSON under logContents. The path's backslash appears four
            // times here: JSON escapes it once, and the C# literal escapes each of those again.
            Assert.Equal("{\"ready\":true,\"success\":true,\"logContents\":{\"ExceptionLog\":{\"Exception\":{\"File\":\"C:\\\\locked.pst\",\"Message\":\"In use\"}}}}",
                m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/GetExceptionLogFileContents.ashx", StatusSite.Mary, query));
            // The exception log is read only once, because the handler deletes the file after
            // answering.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void SuccessLogIsAskedOfTheAgentThenReadAPageAtATime()
        {
            // Sam may fetch 111's success log, since 111 is in his group g.
            JObject asked = JObject.Parse(m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/GetAgentSuccessLog.ashx", StatusSite.Sam, "agentGuid=111&taskId=8"));
            string path = Path.Combine(m_site.UserProfiles, "111", "Audit", "SOLMEZA", "solmeza_success_8.log");
            Assert.Equal("True|True|" + path, string.Join("|", asked["success"], asked["agentOnline"], asked["eventualLogPath"]));
            // The success log uses procedure 1173, queued in sam's name.
            Assert.Equal(new[] { "111|1173|sam" }, m_site.Rows(Scripts));
            string id = m_site.Rows("SELECT id FROM scriptAssignment")[0];
            // This handler pages the log by start and limit and identifies the fetch by
            // scriptAssignmentId rather than scriptId.
            string query = "agentGuid=111&start=1&limit=1&scriptAssignmentId=" + id + "&logFilePath=" + Uri.EscapeDataString(path);
            Assert.Equal("{\"ready\":false}", m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/GetSuccessLogFileContents.ashx", StatusSite.Sam, query));

            m_site.Db.Execute("DELETE FROM scriptAssignment");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The log has three events a, b and c. start=1 with limit=1 picks the second, so the
            // answer holds only b, while recordCount still reports all 3.
            File.WriteAllText(path, "{\"TaskId\":8,\"Events\":[{\"File\":\"a\"},{\"File\":\"b\"},{\"File\":\"c\"}]}");
            JObject log = JObject.Parse(m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/GetSuccessLogFileContents.ashx", StatusSite.Sam, query));
            Assert.Equal("True|True|3|b", string.Join("|", log["ready"], log["success"], log["recordCount"], string.Join(",", log["log"]["Events"].Select(e => (string)e["File"]))));
            // Unlike the exception log, the success log stays on disk after reading, so further
            // pages can be read.
            Assert.True(File.Exists(path));
        }

        [Theory]
        [InlineData("GetExceptionLogFileContents.ashx", "<Notes>private</Notes>")]
        [InlineData("GetSuccessLogFileContents.ashx", "{\"Events\":[{\"File\":\"private\"}]}")]
        public void LogContentsAreReadOnlyFromTheAgentsLogFolder(string handler, string contents)
        {
            // Root holds the web root and UserProfiles, but this file lies outside every agent's
            // Audit/SOLMEZA folder.
            string outside = Path.Combine(m_site.Root, "notes.log");
            File.WriteAllText(outside, contents);

            JObject answer = JObject.Parse(m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/" + handler, StatusSite.Mary, "agentGuid=111&scriptId=1166&logFilePath=" + Uri.EscapeDataString(outside)));
            // Both handlers refuse the path as if the file were missing, giving the same
            // exception-log message with ready true.
            Assert.Equal("True|False|Exception log does not exist.", string.Join("|", answer["ready"], answer["success"], answer["errorMsg"]));
            // A refused file is also left undeleted.
            Assert.True(File.Exists(outside));
        }

        [Theory]
        [InlineData("GetAgentExceptionLog.ashx")]
        [InlineData("GetAgentSuccessLog.ashx")]
        public void LogOfAnOfflineAgentIsNotAskedFor(string handler)
        {
            // Agent 222 is marked offline in agentState.
            JObject answer = JObject.Parse(m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/" + handler, StatusSite.Mary, "agentGuid=222&taskId=7"));

            // Nothing is queued for an offline agent, and the answer explains why through
            // agentOnline false.
            Assert.Equal("False|False", string.Join("|", answer["success"], answer["agentOnline"]));
            Assert.Empty(m_site.Rows(Scripts));
        }

        [Fact]
        public void AgentLogsAreAskedOfTheAgent()
        {
            // 222 is offline, yet the agent logs are still requested; the answer gives the zip
            // path under the agent's profile folder.
            JObject asked = JObject.Parse(m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/GetAgentLogs.ashx", StatusSite.Mary, "agentGuid=222"));

            Assert.Equal("True|" + Path.Combine(m_site.UserProfiles, "222", "Audit", "SOLMEZA", "SOLMEZAAgentLogs.zip"), string.Join("|", asked["success"], asked["eventualLogPath"]));
            // This procedure is queued under *System* rather than under the calling admin.
            Assert.Equal(new[] { "222|1154|*System*" }, m_site.Rows(Scripts));
        }

        [Theory]
        [InlineData("", "1167")]
        [InlineData("&pushFiles=true", "1167")]
        [InlineData("&pushFiles=false", "1169")]
        public void IniFilesArePushedUnlessDeleteIsAsked(string query, string script)
        {
            // 333 is in group g, so sam may push. An absent pushFiles acts like true, and only
            // false selects procedure 1169.
            Assert.Equal("{\"success\":true}", m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/PushIniFiles.ashx", StatusSite.Sam, "agentGuid=333" + query));
            Assert.Equal(new[] { "333|" + script + "|*System*" }, m_site.Rows(Scripts));
        }

        [Theory]
        [InlineData("", "1170")]
        [InlineData("&action=Uninstall", "1171")]
        [InlineData("&action=Reinstall", "1172")]
        public void RollupServiceScriptFollowsTheAction(string query, string script)
        {
            // No action means 1170; the chosen procedure is queued in the caller's name, unlike
            // the INI procedures.
            Assert.Equal("{\"success\":true}", m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/Schedule/InstallRollup.ashx", StatusSite.Mary, "agentGuid=222" + query));
            Assert.Equal(new[] { "222|" + script + "|mary" }, m_site.Rows(Scripts));
        }
    }
}
