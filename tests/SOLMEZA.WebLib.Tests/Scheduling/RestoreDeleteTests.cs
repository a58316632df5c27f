/*
 * Checks the restore, delete and restore-machine-list handlers. Restore and delete write a JSON
 * rule set into the agent's profile folder, queue a manual task as a Hermes event with script
 * variables, log the action and add a job-queue entry. When the agent has a row in
 * solmezaProgress, a restore is refused unless forced, and a forced restore or a delete moves the
 * running job into solmezaHistory as cancelled.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Scheduling
{
    [Collection("Scheduling site")]
    public class RestoreDeleteTests : ResetTests<SchedulingSite>
    {
        private const string StartRestore = "/SOLMEZA/ASPx/Restore/StartRestore.ashx";
        /// <summary>
        /// After C# and JSON escaping, the one include rule is the folder C:\Docs and no rules are
        /// excluded.
        /// </summary>
        private const string Files = "{\"includeRuleList\":[{\"type\":\"Folder\",\"argument\":\"C:\\\\Docs\"}],\"excludeRuleList\":[]}";
        private const string Events = "SELECT CONVERT(varchar(26), agentGuid), rowDesc, endpoint, data FROM Hermes.Event";
        public RestoreDeleteTests(SchedulingSite site) : base(site) { }

        /// <summary>
        /// An empty guestAgentGuid restores the agent's own backup. Any other value names the agent
        /// whose backup supplies the data.
        /// </summary>
        private string Restore(string agentGuid, string guestAgentGuid, bool force)
        {
            return m_site.Call(StartRestore, SchedulingSite.Mary, "", "agentGuid=" + agentGuid + "&guestAgentGuid=" + guestAgentGuid + "&forceRestore=" + force
                + "&restoreToPath=" + Uri.EscapeDataString(@"C:\Restored") + "&instance=3&date=1700000000&shouldOverwrite=true&fileSelection=" + Uri.EscapeDataString(Files));
        }

        private JObject SavedSet(string agentGuid, string folder, string file)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(m_site.UserProfiles, agentGuid, "SOLMEZA", folder, file)));
        }

        /// <summary>
        /// Builds the expected Hermes data string. ScriptVariables holds the same JSON array that
        /// the queued job carries.
        /// </summary>
        private static string Data(string agentGuid, string action, string variables)
        {
            return "AgentGuid=" + agentGuid + ";StartType=Manual;Action=" + action + ";AdminId=10;SessionId=20000001;ScriptVariables=" + variables;
        }

        /// <summary>
        /// Without a guest, the set is written under 111 with type -r and no guest parameters. With
        /// guest 222, it goes under 222 with -gor and "-ga 222", and the log names the source
        /// machine. Either way the task itself runs on 111.
        /// </summary>
        [Theory]
        [InlineData("", "111", "-r", "", "Admin mary initiated a restore operation.")]
        [InlineData("222", "222", "-gor", "-ga 222", "Admin mary initiated a restore operation, data source was from pc2.g.")]
        public void RestoreWritesTheRestoreSetOfTheBackedUpAgentAndQueuesTheRestoreOnTheAgent(string guest, string backedUp, string restoreType, string guestParameters, string log)
        {
            Assert.Equal("{\"success\":true}", Restore("111", guest, false));

            JObject set = SavedSet(backedUp, "RestoreSet", "restore.json");
            // instance=3 and date=1700000000 come back as JSON numbers in the saved set.
            Assert.Equal(new object[] { backedUp, @"C:\Restored", 3L, 1700000000L, true, @"C:\Docs" }, new object[] { (string)set["agentGuid"], (string)set["restoreToFolder"],
                (long)set["backupInstanceNumber"], (long)set["snapshotDate"], (bool)set["shouldOverwrite"], (string)set["includeRuleList"][0]["argument"] });
            string variables = "[{\"name\":\"restoreType\",\"value\":\"" + restoreType + "\"},{\"name\":\"guestParameters\",\"value\":\"" + guestParameters
                + "\"},{\"name\":\"restoreAgentGuid\",\"value\":\"" + backedUp + "\"}]";
            Assert.Equal(new[] { "111|Restore from Online Backup|OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupRestoreTask|" + Data("111", "Restore", variables) },
                m_site.Rows(Events));
            Assert.Equal(new[] { "111|" + log }, m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), description FROM configLog"));
            Assert.Equal(new[] { "111|Restore|Manual|10|20000001|" + variables }, m_site.JobQueue(1));
        }

        [Fact]
        public void GuestRestoreNeedsTheModuleInstalledOnTheBackedUpAgent()
        {
            // JToken.DeepEquals compares the parsed JSON, so spacing differences in the answer
            // don't matter.
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"success\":false,\"msg\":\"Failed to Start Restore Process\"}"), JObject.Parse(Restore("111", "444", false))));
            Assert.Empty(m_site.Rows(Events));
        }

        [Theory]
        [InlineData(false, "{\"success\":false,\"msg\":\"busy\"}", new string[0])]
        [InlineData(true, "{\"success\":true}", new[] { "111|Backup|Cancelled|3000000000|Cancelled|The Backup operation was cancelled." })]
        public void RestoreOnABusyAgentIsRefusedUnlessForcedWhichCancelsTheRunningJob(bool force, string answer, string[] cancelled)
        {
            // A progress row for 111 marks it as running a backup, with 3000000000 bytes
            // transferred so far.
            m_site.Hermes.Db.Execute(@"INSERT INTO solmezaProgress (agentGuid, profileGuid, jobType, startType, startTime, currentDataTransferredBytes, numberOfFiles, numberOfFilesTransferred, processInstance)
                VALUES (111, '00000000-0000-0000-0000-000000000001', 'Backup', 'Scheduled', GETUTCDATE(), 3000000000, 10, 4, 'a5a5a5a5-0000-4000-8000-000000000001')");

            Assert.True(JToken.DeepEquals(JObject.Parse(answer), JObject.Parse(Restore("111", "", force))));

            // A forced restore copies the progress row into solmezaHistory as Cancelled, carrying
            // its byte count, and adds a matching solmezaError row. Without force, nothing is
            // written.
            Assert.Equal(cancelled, m_site.Rows(@"SELECT CONVERT(varchar(26), h.agentGuid), h.jobType, h.status, h.totalDataTransferredBytes, e.name, e.details
                FROM solmezaHistory h JOIN solmezaError e ON e.solmezaHistoryId = h.id"));
            Assert.Equal(force ? 0 : 1, m_site.Rows("SELECT agentGuid FROM solmezaProgress").Length);
            Assert.Equal(force ? 1 : 0, m_site.Rows(Events).Length);
        }

        [Fact]
        public void DeleteWritesTheDeleteSetCancelsTheRunningJobAndQueuesTheDelete()
        {
            // The running job here is a restore. Delete cancels it without any force flag.
            m_site.Hermes.Db.Execute(@"INSERT INTO solmezaProgress (agentGuid, jobType, startType, startTime, currentDataTransferredBytes, numberOfFiles, numberOfFilesTransferred)
                VALUES (111, 'Restore', 'Manual', GETUTCDATE(), 10, 1, 0)");

            Assert.Equal("{\"success\":true}", m_site.Call("/SOLMEZA/ASPx/Delete/ScheduleDelete.ashx", SchedulingSite.Mary, "", "agentGuid=111&fileSelection=" + Uri.EscapeDataString(Files)));

            // delete.json is read twice, once for each compared field.
            Assert.Equal(new[] { "111", @"C:\Docs" }, new[] { (string)SavedSet("111", "DeleteSet", "delete.json")["agentGuid"], (string)SavedSet("111", "DeleteSet", "delete.json")["includeRuleList"][0]["argument"] });
            Assert.Equal(new[] { "Restore|Cancelled|The Restore operation was cancelled." },
                m_site.Rows("SELECT h.jobType, h.status, e.details FROM solmezaHistory h JOIN solmezaError e ON e.solmezaHistoryId = h.id"));
            // Delete sends only restoreType -d and no guest parameters.
            string variables = "[{\"name\":\"restoreType\",\"value\":\"-d\"}]";
            Assert.Equal(new[] { "111|Delete from Online Backup|OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupDeleteTask|" + Data("111", "Delete", variables) },
                m_site.Rows(Events));
            Assert.Equal(new[] { "111|Delete|Manual|10|20000001|" + variables }, m_site.JobQueue(1));
        }

        [Fact]
        public void RestoreMachineListHasTheInstalledAgentsWithTheirBackupCountAndPathSeparator()
        {
            // A successful and a failed backup both count, so agent 111 reports backupCount 2.
            m_site.Hermes.Db.Execute(@"INSERT INTO solmezaHistory (agentGuid, jobType, status) VALUES (111, 'Backup', 'Success');
                INSERT INTO solmezaHistory (agentGuid, jobType, status) VALUES (111, 'Backup', 'Failed')");

            JArray machines = (JArray)JObject.Parse(m_site.Call("/SOLMEZA/ASPx/Restore/GetRestoreMachines.ashx", SchedulingSite.Mary))["machines"];

            // The path separator follows the OS: a backslash for Windows and a slash for MacOSX
            // and Linux. Agent 444 is not listed.
            Assert.Equal(new[] { "111|2|\\|Windows", "222|0|/|MacOSX", "333|0|/|Linux" }, Array.ConvertAll(machines.ToObject<JObject[]>(),
                m => string.Join("|", (string)m["agentGuid"], (string)m["backupCount"], (string)m["pathSeparator"], (string)m["osVersion"])));
        }
    }
}
