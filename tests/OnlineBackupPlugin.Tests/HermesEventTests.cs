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
        ADODataManager.ConnectionString = db.ConnectionString;
    }

    [Theory]
    [InlineData("RecurringOnlineBackupTask", "Scheduled", "Backup", 86400, null)]
    public void DueEndpointEventQueuesAJobForItsAgent(string task, string startType, string action, int? interval, string vars)
    {
        string agentGuid = (410000000000000 + task.Length).ToString();
        string data = "AgentGuid=#GETVARGUID#;StartType=" + startType + ";Action=" + action + ";AdminId=7;SessionId=4242"
            + (vars == null ? "" : ";ScriptVariables=" + vars);
        m_db.Execute(string.Format(@"INSERT INTO Hermes.Event (agentGuid, rowDesc, endpoint, data, nextRunTime, intervalSeconds)
            VALUES ({0}, 'Online Backup', 'OnlineBackupConduit.OnlineBackupPlugin.{1}', '{2}', '{3:yyyy-MM-dd HH:mm:ss}', {4})",
            agentGuid, task, data, DateTime.Now.AddMinutes(-1), interval == null ? "NULL" : interval.ToString()));

        new EventRunner(new[] { typeof(ManualOnlineBackupTask).Assembly.Location }).RunDueEvents();

        using (var con = new SqlConnection(m_db.ConnectionString))
        using (var cmd = new SqlCommand("SELECT action, startType, adminId, sessionId, scriptVariables FROM solmezaJobQueue WHERE agentGuid = " + agentGuid, con))
        {
            con.Open();
            using (var r = cmd.ExecuteReader())
            {
                Assert.True(r.Read());
                Assert.Equal(new object[] { action, startType, 7L, 4242L, (object)vars ?? DBNull.Value },
                    new[] { r[0], r[1], r[2], r[3], r[4] });
                Assert.False(r.Read());
            }
        }
    }
}
