/*
 * Checks the dashboard handlers' output against the history StatusSite seeds: the pie's image map
 * and PNG, the machine list behind each slice, the per-agent status rows, and the storage view.
 * Slice titles are compared as one joined string. Machines reduces a StatusPieDetails answer to
 * name-and-count pairs, and passes a refusal or error through whole so it can be compared too.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Status
{
    /// <summary>The backup status dashboard (pie, slice details, per-agent status list, time filter) and view storage.</summary>
    [Collection("Status site")]
    public class DashboardTests : ResetTests<StatusSite>
    {
        public DashboardTests(StatusSite site) : base(site) { }

        /// <summary>
        /// Mary sees all three agents. 111 gives one complete, one with exceptions and one skipped;
        /// 222's two failures raise skipped to 3, and its running job is in progress; 222 and 333
        /// have no scheduled event, so 2 are unscheduled. Sam counts group g only, and no session
        /// counts nothing rather than being refused.
        /// </summary>
        [Theory]
        [InlineData(StatusSite.Mary, "Complete (1)|Completed with Exceptions (1)|Skipped (3)|In Progress (1)|Unscheduled (2)")]
        [InlineData(StatusSite.Sam, "Complete (1)|Completed with Exceptions (1)|Skipped (1)|In Progress (0)|Unscheduled (1)")]
        [InlineData(null, "Complete (0)|Completed with Exceptions (0)|Skipped (0)|In Progress (0)|Unscheduled (0)")]
        public void StatusPieMapHasAnAreaPerSliceCountingTheCallersAgents(string session, string slices)
        {
            string map = m_site.Call("/SOLMEZA/ASPx/BackupStatus/StatusPie.ashx", session, "output=map");

            // Each slice is one poly area whose title carries its label and count.
            Assert.Equal(slices, string.Join("|", Regex.Matches(map, "<area shape=\"poly\" coords=\"[0-9,]+\" title='([^']*)'>").Cast<Match>().Select(m => m.Groups[1].Value)));
        }

        [Fact]
        public void StatusPieImageIsAPngOfTheRequestedHeight()
        {
            // The first 24 bytes cover the PNG signature and the start of the IHDR chunk.
            byte[] header = m_site.CallForBytes("/SOLMEZA/ASPx/BackupStatus/StatusPie.ashx", StatusSite.Mary, "h=200").Take(24).ToArray();

            Assert.Equal("image/png", m_site.LastResponse.ContentType);
            Assert.Equal("\x89PNG", new string(header.Take(4).Select(b => (char)b).ToArray()));
            // PNG stores the width at bytes 16 to 19 and the height at 20 to 23, big-endian. h
            // sets only the height; the width stays 550.
            Assert.Equal(new[] { 550, 200 }, new[] { 16, 20 }.Select(at => header[at] << 24 | header[at + 1] << 16 | header[at + 2] << 8 | header[at + 3]));
        }

        /// <summary>
        /// skipped lists mac2.h with its two failures and pc1.g with its one skip; an unknown
        /// filterBy answers a message naming it; sam is refused this page.
        /// </summary>
        [Theory]
        [InlineData(StatusSite.Mary, "unscheduled", "mac2.h|srv3.g")]
        [InlineData(StatusSite.Mary, "inProgress", "mac2.h")]
        [InlineData(StatusSite.Mary, "complete", "pc1.g")]
        [InlineData(StatusSite.Mary, "completedWithExceptions", "pc1.g")]
        [InlineData(StatusSite.Mary, "skipped", "mac2.h(2)|pc1.g")]
        [InlineData(StatusSite.Mary, "nonsense", "{\"msg\":\"GetStatusPieDetails() called with unknown filterBy: nonsense\",\"success\":false}")]
        [InlineData(StatusSite.Sam, "skipped", StatusSite.NoRights)]
        public void StatusPieDetailsListsTheMachinesOfASlice(string session, string filterBy, string expected)
        {
            Assert.Equal(expected, Machines(m_site.Call("/SOLMEZA/ASPx/BackupStatus/StatusPieDetails.ashx", session, "filterBy=" + filterBy)));
        }

        /// <summary>
        /// With no request values and no setting, the 24-hour window keeps only pc1's job that
        /// ended 2 hours ago. A 4-day setting adds mac2's success from 3 days ago. A request of 90
        /// in scale n drops even the 2-hour job. timeValue=3 alone takes the setting's scale h,
        /// making 3 hours. An unknown scale fails.
        /// </summary>
        [Theory]
        [InlineData("", null, "pc1.g")]
        [InlineData("", "4, 'd'", "mac2.h|pc1.g")]
        [InlineData("timeValue=90&timeScale=n", "4, 'd'", "")]
        [InlineData("timeValue=3", "1, 'h'", "pc1.g")]
        [InlineData("timeValue=3&timeScale=x", null, "{\"msg\":\"GetStatusPieDetails() Failed\",\"success\":false}")]
        public void TimeFilterIsTheRequestsElseTheAdminsSettingElse24Hours(string query, string setting, string complete)
        {
            if (setting != null)
            {
                // Reset empties solmezaAdminSettings, so only tests that insert here see a stored
                // window.
                m_site.Db.Execute("INSERT INTO solmezaAdminSettings (adminId, statusTimeValue, statusTimeScale) VALUES (10, " + setting + ")");
            }
            Assert.Equal(complete, Machines(m_site.Call("/SOLMEZA/ASPx/BackupStatus/StatusPieDetails.ashx", StatusSite.Mary, query + "&filterBy=complete")));
        }

        [Fact]
        public void BackupStatusDetailsListsEachAgentsJobNextRunAndCountsInTheTimeFilter()
        {
            // In a 1-day window, 222's success from 3 days ago falls outside and its two failures
            // fall inside.
            JArray machines = (JArray)JObject.Parse(m_site.Call("/SOLMEZA/ASPx/BackupStatus/GetBackupStatusDetails.ashx", StatusSite.Mary, "timeValue=1&timeScale=d"))["machines"];

            // Rows come in the order 222, 111, 333. Counts are the window's jobs per status; 222
            // shows its running job and 111 shows its next event's rowDesc.
            Assert.Equal(new[] { "222|40|Backup|||0||2", "111|||Recurring Online Backup|1|1|1|", "333|||||0||" }, machines.Select(m => string.Join("|",
                new[] { "agentGuid", "percentComplete", "jobType", "rowDesc", "Success", "CompletedWithExceptions", "Skipped", "Failed" }.Select(k => (string)m[k]))));
            Assert.Equal(JTokenType.Date, machines[2]["currentQueuedTime"].Type);
            Assert.Equal(JTokenType.Date, machines[0]["currentStartTime"].Type);
            Assert.InRange((DateTime)machines[1]["backupNextRunTime"], DateTime.UtcNow.AddHours(4), DateTime.UtcNow.AddHours(6));
            // lastSuccessfulBackup ignores the window, so 222's is 3 days old.
            Assert.Equal(new[] { 3, 0 }, machines.Take(2).Select(m => (DateTime.UtcNow - (DateTime)m["lastSuccessfulBackup"]).Days));
            Assert.Equal(StatusSite.NoRights, m_site.Call("/SOLMEZA/ASPx/BackupStatus/GetBackupStatusDetails.ashx", StatusSite.Sam));
        }

        [Fact]
        public void ViewStorageListsStorageUsedLastBackupLastSkippedAndFailedAndTheGroupTotal()
        {
            JArray machines = (JArray)JObject.Parse(m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/ViewStorage/GetAgents.ashx", StatusSite.Mary))["machines"];

            // storedBytes comes from the latest success: 111 shows 5000 from task 1, not 4000 from
            // the older task 2. 333 has no history, so its fields are empty or null.
            Assert.Equal(new[] { "222|700|Success|Date|Null|Date", "111|5000|Success|Date|Date|Null", "333|||Null|Null|Null" }, machines.Select(m => string.Join("|",
                m["agentGuid"], m["storedBytes"], m["status"], m["lastBackupTime"].Type, m["lastSkippedDate"].Type, m["lastFailedDate"].Type)));
            // The total is 5000 plus 700, read from the first row.
            Assert.Equal(5700L, (long)machines[0]["storageSummaryTotal"]);
            Assert.Equal(StatusSite.NoRights, m_site.Call("/SOLMEZA/ASPx/AjaxHandlers/ViewStorage/GetAgents.ashx", StatusSite.Sam));
        }

        /// <summary>The machines of a StatusPieDetails answer as name(count)|..., else the answer.</summary>
        private static string Machines(string answer)
        {
            JObject json;
            // An answer that is not JSON comes back unchanged.
            try { json = JObject.Parse(answer); } catch (Exception) { return answer; }
            // A JSON answer without machines, such as a refusal or an error, also comes back
            // whole; a missing Count leaves just the name.
            return json["machines"] == null ? answer : string.Join("|", json["machines"].Select(m => (string)m["Name"] + (string)m["Count"]));
        }

        [Fact]
        public void StatusPieMapCallsTheMouseInHandlerOnMouseOver()
        {
            string map = m_site.Call("/SOLMEZA/ASPx/BackupStatus/StatusPie.ashx", StatusSite.Mary, "output=map&onmousein=showSlice");

            // The onmousein query value names the function each area calls, passing the event, the
            // slice label and its figures.
            Assert.Contains(" onmouseover='showSlice(event, \"Complete\", 0, 1, ", map);
            // The parameter is used but not echoed into the markup.
            Assert.DoesNotContain("onmousein=", map);
        }
    }
}
