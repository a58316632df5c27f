/*
 * Serves a Live Connect page through a freshly started LiveConnectSite. It checks the plugin tags
 * the page writes, the scripts it schedules on the agent, the admin history row and the session
 * expiration. Open clears scriptAssignment and adminHistory first so each case sees only its own
 * rows. The tag cases rest on plugins.json, where CommandLine alone has MacEnabled false.
 */
using System;
using System.Linq;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Security;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    [Collection("Interop VSA site")]
    public class LiveConnectTests : InteropTests
    {
        private const string MacChrome = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_6_8) AppleWebKit/535.1 (KHTML, like Gecko) Chrome/13.0.782.220 Safari/535.1";
        private const string LinuxFirefox = "Mozilla/5.0 (X11; Linux x86_64; rv:115.0) Gecko/20100101 Firefox/115.0";

        /// <summary>The Live Connect page: starts the KLC session on the agent and shows the plugin tags.</summary>
        private class LiveConnectPage : KLCPage
        {
            /// <summary>
            /// This name is the functionName the test expects in the adminHistory row.
            /// </summary>
            protected override string FunctionName { get { return "Desktop Access"; } }
            protected override FunctionAccess.FunctionId FunctionId { get { return FunctionAccess.FunctionId.DesktopAccess; } }

            protected void Page_Load(object sender, EventArgs e)
            {
                SetupLiveConnect();
                // Writes one tag per plugin in a fixed order, so the body reads as four
                // comma-separated tags.
                Response.Write(string.Join(",", new[] { "DesktopThumbnail", "FileManager", "CommandLine", "LiveConnectRelay" }.Select(GetPlugin)));
            }
        }

        public LiveConnectTests(InteropSite site) : base(site) { }

        private Visit Open(string session, string agentGuid, string userAgent)
        {
            Site.Db.Execute("DELETE FROM scriptAssignment; DELETE FROM adminHistory");
            // Each call starts its own application from plugins.json and serves a new page
            // instance.
            return LiveConnectSite.Started().Serve(new Visit("LiveConnect/LiveConnect.aspx", "agentGuid=" + agentGuid, session, userAgent), new LiveConnectPage());
        }

        /// <summary>
        /// Mary on a Mac gets an empty CommandLine tag because that plugin is not Mac-enabled. Sam
        /// gets 'off' there, as his role lacks the command shell. A Linux browser, or an offline
        /// and suspended agent, turns every plugin off.
        /// </summary>
        [Theory]
        [InlineData("20000001", "111", MacChrome, "np,np,,np")]             // a Mac browser gets the NPAPI tags of the plugins made for it
        [InlineData("20000002", "111", MacChrome, "np,np,off,np")]          // sam's role may not use the command shell
        [InlineData("20000001", "111", LinuxFirefox, "off,off,off,off")]    // browser without plugin support
        [InlineData("20000001", "222", MacChrome, "off,off,off,off")]       // the Mac agent is offline and suspended
        public void PageStartsTheSessionOnTheAgentAndShowsThePluginsTheAdminMayUse(string session, string agentGuid, string userAgent, string tags)
        {
            Visit visit = Open(session, agentGuid, userAgent);

            Assert.Equal(200, visit.Status);
            Assert.Equal(tags, visit.Body.ToString());
            string admin = session == "20000001" ? "mary" : "sam";
            // the session starts first thing; the KLC logs of a Windows agent are cleaned up an hour later
            string[] scheduled = Site.Rows(@"SELECT i.scriptName, CONVERT(varchar(26), a.agentGuid), a.actionAdmin,
                CASE WHEN a.execScriptTime < '2000-01-01' THEN 'first' ELSE CONVERT(varchar(10), (DATEDIFF(SECOND, GETDATE(), a.execScriptTime) + 30) / 60) END
                FROM scriptAssignment a JOIN scriptIdTab i ON i.scriptId = a.scriptId ORDER BY a.id");
            // The start script comes first, with a 9-digit number in its name, and its time before
            // 2000 reads as 'first'. Other times read as minutes from now, rounded: 3590 seconds
            // gives (3590 + 30) / 60 = 60.
            Assert.Matches("^Start KLC on " + (agentGuid == "111" ? "pc1.groupA" : "mac2.groupB") + @" - \d{9}\|" + agentGuid + @"\|" + admin + @"\|first$", scheduled[0]);
            Assert.Equal(agentGuid == "111" ? new[] { "Clean old KLC Logs from pc1.groupA|111|*System*|60" } : new string[0], scheduled.Skip(1).ToArray());
            Assert.Equal(new[] { admin + "|Live Connect|Desktop Access|170100" }, Site.Rows("SELECT adminName, tabName, functionName, funcListId FROM adminHistory"));
            // The request pushes the expiration to the site's sessionPeriod of 1800 seconds; 1790
            // leaves room for time spent in the test.
            Assert.InRange(Convert.ToInt32(Site.Db.Scalar("SELECT DATEDIFF(SECOND, GETDATE(), sessionexpiration) FROM appSession WHERE appSessionId = " + session)), 1790, 1800);
        }

        /// <summary>
        /// An expired session gets 401 with no body. Sam has no rights to groupB's 222, and an
        /// empty agentGuid is refused with a JSON message. In each case no script is scheduled.
        /// </summary>
        [Theory]
        [InlineData("20000005", "111", 401, "")]
        [InlineData("20000002", "222", 200, "{ \"success\": false, \"msg\": \"You do not have rights to this agent\" }")]
        [InlineData("20000002", "", 200, "{ \"success\": false, \"msg\": \"No agent was specified\" }")]
        public void RefusedRequestStartsNothing(string session, string agentGuid, int status, string body)
        {
            Visit visit = Open(session, agentGuid, MacChrome);

            Assert.Equal(new object[] { status, body }, new object[] { visit.Status, visit.Body.ToString() });
            Assert.Equal(0, Site.Db.Scalar("SELECT COUNT(*) FROM scriptAssignment"));
        }
    }
}
