/*
 * Inserts a due recurring event straight into Hermes.Event, runs EventRunner over the plugin
 * assembly, and checks that exactly one matching solmezaJobQueue row appears for the agent.
 */
using System;
using System.Data.SqlClient;
using Hermes;
using Pridavex.Plugins.OnlineBackupPlugin;
using Tests.Shared;
using Xunit;

public class HermesEventTests : IClassFixture<SqlServerStandIn>
{
    readonly SqlServerStandIn m_db;

    public HermesEventTests(SqlServerStandIn db)
    {
        m_db = db;
        // ADODataManager's static connection string is pointed at the fixture database for each
        // test instance.
        ADODataManager.ConnectionString = db.ConnectionString;
    }

    [Fact]
    public void DueRecurringEndpointEventQueuesAScheduledBackupForItsAgent()
    {
        string agentGuid = "410000000000025";
        // A nextRunTime one minute in the past makes the event due; the agentGuid is inserted as
        // an unquoted number, and the data carries the job parameters.
        m_db.Execute(string.Format(@"INSERT INTO Hermes.Event (agentGuid, rowDesc, endpoint, data, nextRunTime, intervalSeconds)
            VALUES ({0}, 'Online Backup', 'OnlineBackupConduit.OnlineBackupPlugin.RecurringOnlineBackupTask',
            'AgentGuid=#GETVARGUID#;StartType=Scheduled;Action=Backup;AdminId=7;SessionId=4242', '{1:yyyy-MM-dd HH:mm:ss}', 86400)",
            agentGuid, DateTime.Now.AddMinutes(-1)));

        // EventRunner is given the path of the assembly that holds the plugin tasks.
        new EventRunner(new[] { typeof(ManualOnlineBackupTask).Assembly.Location }).RunDueEvents();

        using (var con = new SqlConnection(m_db.ConnectionString))
        using (var cmd = new SqlCommand("SELECT action, startType, adminId, sessionId, scriptVariables FROM solmezaJobQueue WHERE agentGuid = " + agentGuid, con))
        {
            con.Open();
            using (var r = cmd.ExecuteReader())
            {
                Assert.True(r.Read());
                // adminId and sessionId come back as long values 7 and 4242, and scriptVariables
                // is null.
                Assert.Equal(new object[] { "Backup", "Scheduled", 7L, 4242L, DBNull.Value },
                    new[] { r[0], r[1], r[2], r[3], r[4] });
                // The agent must have exactly one queued job.
                Assert.False(r.Read());
            }
        }
    }
}
