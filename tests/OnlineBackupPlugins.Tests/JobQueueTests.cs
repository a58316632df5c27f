/*
 * Queues one job per test in solmezaJobQueue, runs the job-queue monitor plugin once, and checks
 * the rows it leaves in solmezaHistory, solmezaError, solmezaProgress and scriptAssignment, plus
 * the alert files. The tests share the PluginFixture database with InstallQueueTests, so every
 * test uses its own agentGuid, and QueueAndRun requires the queue to be empty afterwards.
 * AlertErrors reads only alert XML files written since m_start and picks the single 1103 alert
 * that names the agent's history row.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Tests.Shared;
using Xunit;

// The job queue: solmezaJobQueue rows → skip rules, billing session key, agent procedure; history rows and alerts; the licence server refuses
[Collection("plugins")]
public class JobQueueTests
{
    readonly SqlServerStandIn m_db;
    /// <summary>
    /// Set one second before the test instance is built; AlertErrors ignores alert files written
    /// before it, which skips those from earlier tests.
    /// </summary>
    readonly DateTime m_start = DateTime.UtcNow.AddSeconds(-1);

    public JobQueueTests(PluginFixture fixture)
    {
        m_db = fixture.Db;
        // The database is shared, so admin 7 is inserted only if an earlier test has not already
        // done so.
        m_db.Execute("IF NOT EXISTS (SELECT * FROM adminIdTab WHERE adminId = 7) BEGIN " +
            "INSERT INTO administrators (adminName, adminType) VALUES ('jobAdmin', 2); INSERT INTO adminIdTab (adminId, adminName) VALUES (7, 'jobAdmin') END");
    }

    void QueueAndRun(long agent, string action, string startType)
    {
        // Every job is queued for admin 7 with session 0.
        m_db.Execute(string.Format("INSERT INTO solmezaJobQueue (agentGuid, action, startType, adminId, sessionId) VALUES ({0}, '{1}', '{2}', 7, 0)",
            agent, action, startType));
        new OnlineBackupJobQueue.MonitorPlugin.OnlineBackupJobQueue().Run(new ManualResetEvent(false));
        // After one pass the whole queue table must be empty.
        Assert.Equal(0, m_db.Scalar("SELECT COUNT(*) FROM solmezaJobQueue"));
    }

    object History(long agent, string column)
    {
        // The left join keeps history rows that have no error row; columns from solmezaError, such
        // as name, then come back empty.
        return m_db.Scalar("SELECT " + column + " FROM solmezaHistory h LEFT OUTER JOIN solmezaError e ON e.solmezaHistoryId = h.id WHERE agentGuid = " + agent);
    }

    // the "errors" text of the BackupSkippedAlert (1103) the alert engine stand-in recorded for this agent's history row (in this test)
    string AlertErrors(long agent)
    {
        // The history id is turned into text to match the alert parameter's value.
        string id = Convert.ToString(History(agent, "id"));
        // Single throws unless exactly one alert matches the agent, the 1103 registration and this
        // history row.
        return Directory.GetFiles(Tests.Shared.AlertRecords.Folder, "*.xml")
            .Where(f => File.GetLastWriteTimeUtc(f) >= m_start)
            .Select(f => XElement.Load(f).Element("GeneralAlert"))
            .Where(a => (string)a.Attribute("agentGuid") == agent.ToString() && (string)a.Attribute("alertRegistrationId") == "1103"
                && a.Elements("Parameter").Any(p => (string)p.Attribute("name") == "solmezaHistoryId" && p.Value == id))
            .Select(a => a.Elements("Parameter").Single(p => (string)p.Attribute("name") == "errors").Value)
            .Single();
    }

    [Fact]
    public void BackupWithoutABillingSessionKeyIsRecordedAsFailedAndAlerted()
    {
        // The agent has no solmezaAgentSettings row, so no billing session key exists for it.
        QueueAndRun(473000000000001, "Backup", "Scheduled");

        Assert.Equal("Failed", History(473000000000001, "status"));
        Assert.Equal("Backup", History(473000000000001, "jobType"));
        Assert.Equal("FailedToContactBillingServer", History(473000000000001, "name"));
        Assert.StartsWith("Licence server refused", AlertErrors(473000000000001));
        // No progress row and no script assignment: the job never reached the agent procedure.
        Assert.Equal(0, m_db.Scalar("SELECT COUNT(*) FROM solmezaProgress WHERE agentGuid = 473000000000001"));
        Assert.Equal(0, m_db.Scalar("SELECT COUNT(*) FROM scriptAssignment WHERE agentGuid = 473000000000001"));
    }

    [Fact]
    public void ExpiredAccountSchedulesNothing()
    {
        // a registered partition: the licence server answers that its account has expired
        m_db.Execute("INSERT INTO machNameTab (agentGuid, machName, groupName, partitionId) VALUES (473000000000002, 'pc', 'org', 47);" +
            "INSERT INTO partnerPartitions (partitionId, serverKey, orgFK) VALUES (47, 'key', 1)");

        // A Manual backup for an agent whose partition is registered.
        QueueAndRun(473000000000002, "Backup", "Manual");

        // Unlike the failed backup above, the expired account leaves no history row at all.
        Assert.Equal(0, m_db.Scalar("SELECT COUNT(*) FROM solmezaHistory WHERE agentGuid = 473000000000002"));
        Assert.Equal(0, m_db.Scalar("SELECT COUNT(*) FROM solmezaProgress WHERE agentGuid = 473000000000002"));
        Assert.Equal(0, m_db.Scalar("SELECT COUNT(*) FROM scriptAssignment WHERE agentGuid = 473000000000002"));
    }

    // a restore or a delete may run during a backup (and then fails at the billing server); anything else is skipped
    [Theory]
    [InlineData(473000000000011, "Restore", "Restore", "Skipped")]
    [InlineData(473000000000012, "Backup", "Backup", "Skipped")]
    [InlineData(473000000000013, "Delete", "Restore", "Skipped")]
    [InlineData(473000000000014, "Restore", "Backup", "Failed")]
    [InlineData(473000000000015, "Delete", "Backup", "Failed")]
    public void JobWhileAnotherRunsIsSkippedUnlessItMayRunBeside(long agent, string action, string running, string status)
    {
        // Seeds the job already running on the agent.
        m_db.Execute(string.Format("INSERT INTO solmezaProgress (agentGuid, jobType, startType) VALUES ({0}, '{1}', 'Manual')", agent, running));

        QueueAndRun(agent, action, "Manual");

        // Restore or Delete beside a running Backup is attempted and then fails; every other
        // pairing in the rows is skipped.
        Assert.Equal(status, History(agent, "status"));
        Assert.Equal(action, History(agent, "jobType"));
        // The running job's progress row is left as it was.
        Assert.Equal(running, m_db.Scalar("SELECT jobType FROM solmezaProgress WHERE agentGuid = " + agent));
        if (status == "Skipped")
        {
            Assert.Equal("SomethingAlreadyRunning", History(agent, "name"));
            // The skip alert's text names both the queued and the running job type.
            Assert.Equal("The " + action + " was skipped because a previous " + running + " is still running on the agent.", AlertErrors(agent));
        }
    }

    // nothing is scheduled for an action the plugin does not run; one that is no job type at all is recorded as failed
    [Theory]
    [InlineData(473000000000021, "OfflineRes", "Manual", null)]
    [InlineData(473000000000022, "Restore", "Scheduled", null)]
    [InlineData(473000000000023, "Archive", "Manual", "NONE")]
    public void UnhandledActionRunsNothing(long agent, string action, string startType, string failedAs)
    {
        // OfflineRes (Manual) and Restore (Scheduled) leave no history row; Archive leaves a
        // Failed row whose jobType is NONE.
        QueueAndRun(agent, action, startType);

        // Both sides map null to DBNull.Value, so "no history row" and "null jobType" compare
        // equal to an expected null.
        Assert.Equal((object)failedAs ?? DBNull.Value, History(agent, "jobType") ?? DBNull.Value);
        // In no row does anything reach the agent.
        Assert.Equal(0, m_db.Scalar("SELECT COUNT(*) FROM solmezaProgress WHERE agentGuid = " + agent));
    }
}
