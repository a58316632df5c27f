using Xunit;

namespace SOLMEZA.WebLib.Tests.Web10
{
    [Collection("Web10 site")]
    public class AccessTests : ResetTests<Web10Site>
    {
        public AccessTests(Web10Site site) : base(site) { }

        [Theory]
        [InlineData("/SOLMEZA/ASPx/AjaxHandlers/Schedule/BackupNow.ashx", Web10Site.Sam)]
        [InlineData("/SOLMEZA/ASPx/AjaxHandlers/Schedule/BackupNow.ashx", null)]
        [InlineData("/SOLMEZA/ASPx/AjaxHandlers/Schedule/ChangeSchedule.ashx", Web10Site.Sam)]
        [InlineData("/SOLMEZA/ASPx/AjaxHandlers/Schedule/CancelSchedule.ashx", Web10Site.Sam)]
        [InlineData("/SOLMEZA/ASPx/AjaxHandlers/Schedule/GetSOLMEZASchedules.ashx", Web10Site.Sam)]
        [InlineData("/SOLMEZA/ASPx/Restore/StartRestore.ashx", Web10Site.Sam)]
        [InlineData("/SOLMEZA/ASPx/Restore/GetRestoreMachines.ashx", Web10Site.Sam)]
        [InlineData("/SOLMEZA/ASPx/Delete/ScheduleDelete.ashx", Web10Site.Sam)]
        [InlineData("/SOLMEZA/ASPx/Schedule/BackupUserPortalNow.ashx", Web10Site.Sam)]
        public void AdminWithoutTheFunctionIsRefusedAndNothingIsScheduled(string url, string session)
        {
            string answer = m_site.Call(url, session, "", "selAllFlag=true&exceptList=%2C&agentGuid=111&forceRestore=true&fileSelection=%7B%7D"
                + "&scheduleData=" + System.Uri.EscapeDataString("{\"recurrenceType\":\"DAILY\"}"));

            Assert.Equal("{ \"success\": false, \"msg\": \"You do not have rights to this page\" }", answer);
            Assert.Empty(m_site.Rows("SELECT agentGuid FROM Hermes.Event UNION ALL SELECT agentGuid FROM scriptAssignment UNION ALL SELECT agentGuid FROM configLog UNION ALL SELECT agentGuid FROM machChecks"));
        }
    }
}
