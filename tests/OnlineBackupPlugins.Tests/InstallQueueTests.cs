/*
 * Seeds solmezaAgentSettings and solmezaInstallQueue rows, runs the install-queue monitor plugin
 * once, and checks the agent's state, its agentLog entry and that the queue is left empty. Tests
 * in the "plugins" collection share one PluginFixture database and do not run in parallel, so rows
 * persist between tests. Each test uses its own agentGuid to keep them apart.
 */
using System.Threading;
using Tests.Shared;
using Xunit;

// The install queue: solmezaInstallQueue rows → billing server install/uninstall → solmezaAgentSettings state; the licence server refuses
[Collection("plugins")]
public class InstallQueueTests
{
    readonly SqlServerStandIn m_db;

    public InstallQueueTests(PluginFixture fixture)
    {
        m_db = fixture.Db;
    }

    void Run()
    {
        // One pass of the plugin, with a cancel event that is never set.
        new OnlineBackupInstallQueue.MonitorPlugin.OnlineBackupInstallQueue().Run(new ManualResetEvent(false));
    }

    [Theory]
    [InlineData(472000000000001, "Install", "InstallFailed")]
    [InlineData(472000000000002, "Uninstall", "DeactivationFailed")]
    public void RefusedRequestMarksTheAgentFailedAndLogsTheRefusal(long agent, string action, string state)
    {
        // The agent starts as 'Installing' with an awsSessionKey, and the queue gets one request
        // of the given action.
        m_db.Execute(string.Format("INSERT INTO solmezaAgentSettings (agentGuid, installState, awsSessionKey) VALUES ({0}, 'Installing', 'k');" +
            "INSERT INTO solmezaInstallQueue (agentGuid, action) VALUES ({0}, '{1}')", agent, action));

        Run();

        // A refused Install leaves InstallFailed, and a refused Uninstall leaves
        // DeactivationFailed.
        Assert.Equal(state, m_db.Scalar("SELECT installState FROM solmezaAgentSettings WHERE agentGuid = " + agent));
        string entry = (string)m_db.Scalar("SELECT description FROM agentLog WHERE agentGuid = " + agent);
        Assert.StartsWith("Failed to " + action + " the Online Backup client due to the following error: Pridavex.PLS.Authority.Exceptions.RequestFailed: Licence server refused", entry);
        // The count is over the whole table, which holds only because every test leaves the queue
        // empty.
        Assert.Equal(0, m_db.Scalar("SELECT COUNT(*) FROM solmezaInstallQueue"));
    }

    [Fact]
    public void UnknownActionIsOnlyWarnedAboutAndLeavesTheQueue()
    {
        // 'Reinstall' is not an action the plugin handles.
        m_db.Execute("INSERT INTO solmezaAgentSettings (agentGuid, installState, awsSessionKey) VALUES (472000000000003, 'Installed', 'k');" +
            "INSERT INTO solmezaInstallQueue (agentGuid, action) VALUES (472000000000003, 'Reinstall')");

        Run();

        Assert.Equal("Installed", m_db.Scalar("SELECT installState FROM solmezaAgentSettings WHERE agentGuid = 472000000000003"));
        Assert.Equal(0, m_db.Scalar("SELECT COUNT(*) FROM agentLog WHERE agentGuid = 472000000000003"));
        Assert.Equal(0, m_db.Scalar("SELECT COUNT(*) FROM solmezaInstallQueue"));
    }

    [Fact]
    public void MissingQueueTableIsIgnored()
    {
        // Run must not throw when the table is missing; finally recreates it with the same columns
        // so that later tests find it.
        m_db.Execute("DROP TABLE solmezaInstallQueue");
        try
        {
            Run();
        }
        finally
        {
            m_db.Execute("CREATE TABLE solmezaInstallQueue (agentGuid numeric(26,0) NOT NULL, action nvarchar(20) NOT NULL)");
        }
    }
}
