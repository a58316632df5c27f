/*
 * Calls each scheduling, restore and delete handler as an admin without the needed rights, and
 * once with no session at all. Each call must get the fixed refusal answer and leave Hermes.Event,
 * scriptAssignment, configLog and machChecks empty.
 */
using Xunit;

namespace SOLMEZA.WebLib.Tests.Scheduling
{
    [Collection("Scheduling site")]
    public class AccessTests : ResetTests<SchedulingSite>
    {
        public AccessTests(SchedulingSite site) : base(site) { }

        [Theory]
        [InlineData("/SOLMEZA/ASPx/AjaxHandlers/Schedule/BackupNow.ashx", SchedulingSite.Sam)]
        [InlineData("/SOLMEZA/ASPx/AjaxHandlers/Schedule/BackupNow.ashx", null)]
        [InlineData("/SOLMEZA/ASPx/AjaxHandlers/Schedule/ChangeSchedule.ashx", SchedulingSite.Sam)]
        [InlineData("/SOLMEZA/ASPx/AjaxHandlers/Schedule/CancelSchedule.ashx", SchedulingSite.Sam)]
        [InlineData("/SOLMEZA/ASPx/AjaxHandlers/Schedule/GetSOLMEZASchedules.ashx", SchedulingSite.Sam)]
        [InlineData("/SOLMEZA/ASPx/Restore/StartRestore.ashx", SchedulingSite.Sam)]
        [InlineData("/SOLMEZA/ASPx/Restore/GetRestoreMachines.ashx", SchedulingSite.Sam)]
        [InlineData("/SOLMEZA/ASPx/Delete/ScheduleDelete.ashx", SchedulingSite.Sam)]
        [InlineData("/SOLMEZA/ASPx/Schedule/BackupUserPortalNow.ashx", SchedulingSite.Sam)]
        public void AdminWithoutTheFunctionIsRefusedAndNothingIsScheduled(string url, string session)
        {
            // One body carries the parameters of every handler at once. A handler that slipped
            // past the rights check would therefore have enough input to write rows.
            string answer = m_site.Call(url, session, "", "selAllFlag=true&exceptList=%2C&agentGuid=111&forceRestore=true&fileSelection=%7B%7D"
                + "&scheduleData=" + System.Uri.EscapeDataString("{\"recurrenceType\":\"DAILY\"}"));

            Assert.Equal("{ \"success\": false, \"msg\": \"You do not have rights to this page\" }", answer);
            // One empty UNION ALL over the four tables shows the refusal comes before any write.
            Assert.Empty(m_site.Rows("SELECT agentGuid FROM Hermes.Event UNION ALL SELECT agentGuid FROM scriptAssignment UNION ALL SELECT agentGuid FROM configLog UNION ALL SELECT agentGuid FROM machChecks"));
        }
    }
}
