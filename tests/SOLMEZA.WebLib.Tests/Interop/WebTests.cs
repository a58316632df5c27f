/*
 * Tests the web helpers of the interop layer on the shared interop site: a bundle page cached by
 * ETag, cookie and HttpContext fallback, the function check of the page base class, and filling
 * machChecks from a classic-ASP filter page. Each request is simulated with Visit, which runs an
 * action inside a request for a given path and session cookie. It then exposes the status, the
 * body and the headers that were sent. ClassicAspStandIn runs the separate classic-ASP program on
 * a free local port for the length of one test and stops it on Dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using Tests.Shared;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.SB.VSAInterop.Web;
using SOLMEZA.WebLib.ASPx;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    [Collection("Interop VSA site")]
    public class WebTests : InteropTests
    {
        /// <summary>A page serving js/a.js (relative to the page, and to the current folder it is written from), cached by the browser until the file changes.</summary>
        private class Bundle : CachingPageWrapper
        {
            /// <summary>
            /// The path is relative, which is why the bundle test switches the process's current
            /// directory to the app root.
            /// </summary>
            public override string[] WrappedFiles { get { return new[] { "js/a.js" }; } }
        }

        /// <summary>An Online Backup page of the schedule function.</summary>
        private class SchedulePage : SOLMEZAPage
        {
            protected override string FunctionName { get { return "Schedule"; } }
            protected override FunctionAccess.FunctionId FunctionId { get { return FunctionAccess.FunctionId.KoApiSchedule; } }

            protected void Page_Load(object sender, EventArgs e)
            {
                // Writes the tab name and the signed-in admin's name, so the body shows that the
                // page ran and for whom.
                Response.Write(TabName + " for " + LoggedInAdmin.Name);
            }
        }

        public WebTests(InteropSite site) : base(site) { }

        [Fact]
        public void BundleIsAnsweredNotModifiedOnlyForItsCurrentTag()
        {
            // The current directory is process-wide, so it is saved here and restored in finally.
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = HttpRuntime.AppDomainAppPath;
            try
            {
                Visit first = new Visit("bundle.aspx", "", "20000002").Run(() => new Bundle().ProcessRequest(HttpContext.Current));
                // The first response's ETag is the tag that must be sent back to get a 304.
                string etag = first.Sent["ETag"];
                Visit again = new Visit("bundle.aspx", "", "20000002", null, etag).Run(() => new Bundle().ProcessRequest(HttpContext.Current));
                // A tag that does not match is expected to get the full file again with the same
                // current ETag.
                Visit stale = new Visit("bundle.aspx", "", "20000002", null, "\"Monday, 01 January 2029 00:00:00\"").Run(() => new Bundle().ProcessRequest(HttpContext.Current));

                // Last-Modified is expected to be the file's UTC write time in RFC 1123 format
                // ("R").
                DateTime written = File.GetLastWriteTimeUtc(Path.Combine(HttpRuntime.AppDomainAppPath, "js", "a.js"));
                Assert.Equal(new object[] { 200, "var a = 1;\n", written.ToString("R") }, new object[] { first.Status, first.Body.ToString(), first.Sent["Last-Modified"] });
                Assert.Equal(new object[] { 304, "" }, new object[] { again.Status, again.Body.ToString() });
                Assert.Equal(new object[] { 200, etag, first.Sent["Last-Modified"] }, new object[] { stale.Status, stale.Sent["ETag"], stale.Sent["Last-Modified"] });
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void CookiesAndContextFallBackWithoutARequest()
        {
            // Built from an empty request, this context serves as the provider's fallback when no
            // real request exists.
            HttpContextBase fallback = new HttpContextWrapper(new HttpContext(new HttpRequest("", "http://localhost/service", ""), new HttpResponse(TextWriter.Null)));
            // With no request yet, the supplied default is expected back.
            Assert.Equal("none", CookieManager.GetCookieValue("sessionId", "none"));
            HttpContextProvider.Context = fallback;
            try
            {
                Assert.Same(fallback, HttpContextProvider.Context);
                // Inside a request, the real request's cookie and path are expected to win over
                // the fallback.
                new Visit("x.aspx", "", "20000002").Run(() =>
                {
                    Assert.Equal(new[] { "20000002", "EN", "/x.aspx" },
                        new[] { CookieManager.GetCookieValue("sessionId"), CookieManager.GetCookieValue("lang", "EN"), HttpContextProvider.Context.Request.Path });
                });
            }
            finally
            {
                // Resetting to null keeps later tests from seeing this fallback context.
                HttpContextProvider.Context = null;
            }
        }

        [Theory]
        [InlineData("20000001", 200, "Online Backup for mary")]
        [InlineData("20000002", 200, "{ \"success\": false, \"msg\": \"You do not have rights to this page\" }")]
        public void OnlineBackupPageRunsOnlyForAdminsWithTheFunction(string session, int status, string body)
        {
            // Clearing adminHistory lets the count below show that neither a granted nor a denied
            // page run adds history.
            Site.Db.Execute("DELETE FROM adminHistory");

            Visit visit = new Visit("SOLMEZA/Schedule.aspx", "", session).Run(() => new SchedulePage().ProcessRequest(HttpContext.Current));

            Assert.Equal(new object[] { status, body }, new object[] { visit.Status, visit.Body.ToString() });
            Assert.Equal(0, Site.Db.Scalar("SELECT COUNT(*) FROM adminHistory"));
        }

        [Fact]
        public void MachChecksFollowTheClassicAspListOfTheSession()
        {
            using (var asp = new ClassicAspStandIn(Site.Db.RepoRoot))
            {
                // Sets the machine filter 'pc*' on admin 11's session and empties machChecks, so
                // the rows below come only from these calls.
                Site.Db.Execute("UPDATE appSession SET machineIdFil = 'pc*' WHERE appSessionId = 20000002; DELETE FROM machChecks");
                try
                {
#pragma warning disable 618
                    // The first call is expected to leave only agent 111 for admin 11, and the
                    // second only agent 333.
                    new Visit("checks.aspx", "", "20000002", port: asp.Port).Run(() => ASPInterop.SetupMachChecksTable(true, "333", "/inc/userListWhere.asp"));
                    Assert.Equal(new[] { "111" }, Site.Rows("SELECT CONVERT(varchar(26), agentGuid) FROM machChecks WHERE sessionAdminId = 11"));
                    new Visit("checks.aspx", "", "20000002", port: asp.Port).Run(() => ASPInterop.SetupMachChecksTable(false, "222,333", "/inc/userListWhere.asp"));
                    Assert.Equal(new[] { "333" }, Site.Rows("SELECT CONVERT(varchar(26), agentGuid) FROM machChecks WHERE sessionAdminId = 11"));

                    // A guid list that is not numeric is expected to be refused.
                    new Visit("checks.aspx", "", "20000002", port: asp.Port).Run(() => Assert.Throws<ArgumentException>(() => ASPInterop.SetupMachChecksTable(true, "x", "/inc/userListWhere.asp")));
                    // A non-numeric session cookie is expected to make the request to the ASP page
                    // fail with WebException.
                    new Visit("checks.aspx", "", "2000000x", port: asp.Port).Run(() => Assert.Throws<WebException>(() => ASPInterop.GetUserListWhereFromASP("/inc/userListWhere.asp")));
#pragma warning restore 618
                }
                finally
                {
                    // Removing the filter keeps the shared session unchanged for later tests.
                    Site.Db.Execute("UPDATE appSession SET machineIdFil = NULL WHERE appSessionId = 20000002");
                }
            }
        }
    }

    /// <summary>The VSA's classic-ASP pages stand-in (stubs/ClassicAsp, a net10 program) on a free port of localhost.</summary>
    public sealed class ClassicAspStandIn : IDisposable
    {
        private readonly StandInProcess m_process;
        public readonly int Port;

        public ClassicAspStandIn(string repoRoot)
        {
            // Builds the classic-ASP program only when its compiled dll is absent.
            StandInProcess.BuildIfMissing(repoRoot, "stubs/ClassicAsp/ClassicAsp.csproj", "out/stubs/ClassicAsp/ClassicAsp.dll");
            Port = StandInProcess.FreePort();
            // Passes the dll path quoted, so a repoRoot containing spaces survives, followed by
            // the chosen port.
            m_process = new StandInProcess("classic-ASP", "dotnet", "\"" + Path.Combine(repoRoot, "out", "stubs", "ClassicAsp", "ClassicAsp.dll") + "\" " + Port,
                repoRoot, "listening");
        }

        public void Dispose()
        {
            // Stops the classic-ASP process started by the constructor.
            m_process.Dispose();
        }
    }
}
