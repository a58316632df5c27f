/*
 * Gives ManualOnlineBackupTask malformed Request.Data strings and checks that Process fails with
 * exactly one system error, the one expected for that row. Each row breaks one rule: empty data,
 * missing AgentGuid, an AgentGuid in standard GUID form, an unknown StartType, an unknown Action,
 * and missing AdminId or SessionId.
 */
using Pridavex.Plugins.OnlineBackupPlugin;
using Xunit;

public class ScheduleOnlineBackupTaskTests
{
    [Theory]
    [InlineData("", "Request.Data must be populated with a valid set of parameters.")]
    [InlineData("StartType=Manual;Action=Backup;AdminId=7;SessionId=42", "Request.Data must be populated with a parameter for AgentGuid.")]
    [InlineData("AgentGuid=3F2504E0-4F89-11D3-9A0C-0305E82C3301;StartType=Manual;Action=Backup;AdminId=7;SessionId=42", "AgentGuid must be a Pridavex GUID.")]
    [InlineData("AgentGuid=123456789012345;StartType=Later;Action=Backup;AdminId=7;SessionId=42", "Request.Data must be populated with a parameter for StartType.")]
    [InlineData("AgentGuid=123456789012345;StartType=Manual;Action=Copy;AdminId=7;SessionId=42", "Request.Data must be of type Backup, Restore or Delete. Not Copy.")]
    [InlineData("AgentGuid=123456789012345;StartType=Manual;Action=Backup;SessionId=42", "Request.Data must be populated with a parameter for AdminId.")]
    [InlineData("AgentGuid=123456789012345;StartType=Manual;Action=Backup;AdminId=7", "Request.Data must be populated with a parameter for SessionId.")]
    public void BadRequestDataFailsAndIsReported(string data, string error)
    {
        var task = new ManualOnlineBackupTask();
        // The data is set directly on the task's own transaction request.
        task.hermes.MTTransaction.Request.Data = data;
        Assert.False(task.Process());
        // Assert.Single both requires exactly one error and returns it for the comparison.
        Assert.Equal(error, Assert.Single(task.SystemErrors));
    }
}
