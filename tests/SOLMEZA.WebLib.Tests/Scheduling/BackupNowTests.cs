/*
 * Checks backup-now for admins and for portal users. It covers which agents get a manual backup
 * event in Hermes.Event, the configLog entry, the queued job and the counts of skipped agents
 * returned in the JSON answer.
 */
using Xunit;

namespace SOLMEZA.WebLib.Tests.Scheduling
{
    [Collection("Scheduling site")]
    public class BackupNowTests : ResetTests<SchedulingSite>
    {
        private const string EventColumns = "SELECT CONVERT(varchar(26), agentGuid), rowDesc, endpoint, data, intervalSeconds FROM Hermes.Event ORDER BY agentGuid";
        public BackupNowTests(SchedulingSite site) : base(site) { }

        [Fact]
        public void BackupNowRunsOnTheSelectedInstalledAgentsWithAProfileAndCountsTheOthers()
        {
            // exceptList=444 drops agent 444 from the select-all set. Of the rest, only 111 is
            // scheduled, two agents are counted as unassigned and one is counted as a CDP machine.
            string answer = m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/Schedule/BackupNow.ashx", SchedulingSite.Mary, "selAllFlag=true&exceptList=444");

            Assert.Contains("\"unassignedMachineCount\":2", answer);
            Assert.Contains("\"noBackupNowOnCDPMachineCount\":1", answer);
            // The trailing empty field is intervalSeconds, which stays empty for a one-off manual
            // event.
            Assert.Equal(new[] { "111|Manual Online Backup|OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupTask|AgentGuid=#GETVARGUID#;StartType=Manual;Action=Backup;AdminId=10;SessionId=20000001|" },
                m_site.Rows(EventColumns));
            Assert.Equal(new[] { "111|Admin mary initiated a backup now request." }, m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), description FROM configLog"));
            Assert.Equal(new[] { "111|Backup|Manual|10|20000001|" }, m_site.JobQueue(1));
        }

        [Theory]
        [InlineData("111", "{\"success\":true}")]
        [InlineData("222", "{ \"success\": false, \"msg\": \"You do not have rights to this agent\" }")]
        public void PortalBackupNowRunsOnlyOnThePortalUsersOwnAgent(string agentGuid, string expected)
        {
            // A portal user may start a backup only on the agent in its own session. Another agent
            // is refused and nothing is written.
            Assert.Equal(expected, m_site.Call("/SOLMEZA/ASPx/Schedule/BackupUserPortalNow.ashx", SchedulingSite.PortalUser111, "agentGuid=" + agentGuid));

            bool scheduled = agentGuid == "111";
            Assert.Equal(scheduled ? new[] { "111|Manual Online Backup|OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupTask" } : new string[0],
                m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), rowDesc, endpoint FROM Hermes.Event"));
            // Only the first three queue fields are compared: agent, job type and start type.
            Assert.Equal(scheduled ? new[] { "111|Backup|Manual" } : new string[0],
                System.Array.ConvertAll(m_site.JobQueue(scheduled ? 1 : 0), j => string.Join("|", j.Split('|'), 0, 3)));
        }
    }
}
