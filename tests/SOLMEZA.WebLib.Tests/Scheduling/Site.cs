using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web;
using Pridavex.Utility.ConnectionString;
using SOLMEZA.WebLib.Tests.Scheduler;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Scheduling
{
    /// <summary>
    /// The SQL Server and Hermes stand-ins with a VSA of admins, agents and module settings (reset for each test), and the
    /// site's handlers called as the site calls them: the type web.config registers for the URL, a request carrying the
    /// sessionId cookie (and a posted form), Response.End ending the handler.
    /// Admins: mary (master, session 20000001), sam (role 101, which may not use the online backup functions, session 20000002);
    /// portal user of agent 111 (session 20000004, machine role 102). Agents of group g: 111, 222 (continuous backup on), 333 (no profile),
    /// 444 (installing), 555 (no module settings); all but 333 and 555 have profile P.
    /// </summary>
    public class SchedulingSite : IResetFixture, IDisposable
    {
        /// <summary>
        /// These are the appSession ids seeded in Reset. Sam's and mary's rows come from
        /// MaryAndSam, the portal user's from its own insert.
        /// </summary>
        public const string Mary = "20000001", Sam = "20000002", PortalUser111 = "20000004";
        public readonly HermesStandIn Hermes = new HermesStandIn();
        /// <summary>
        /// This is a unique folder per fixture. serverInfo points the KServer's user profiles here,
        /// and Dispose deletes it.
        /// </summary>
        public readonly string UserProfiles = Path.Combine(Path.GetTempPath(), "web10-" + Guid.NewGuid().ToString("N"));

        public SchedulingSite()
        {
            // This must run before the copy, which writes into HttpRuntime.AppDomainAppPath.
            WebRequests.UseTestFolderAsApp();
            // the VSA web root's files the handlers read
            WebRequests.CopyTimeFmt(Hermes.Db.RepoRoot, HttpRuntime.AppDomainAppPath);
        }

        public void Dispose()
        {
            Hermes.Dispose();
            if (Directory.Exists(UserProfiles)) Directory.Delete(UserProfiles, true);
        }

        public void Reset()
        {
            // Set on every reset, before the first query below, so the handlers' own connections
            // reach the same database.
            ConnectionFactory.ConnectionString = Hermes.Db.ConnectionString;
            // the runner first ends the runs a test left due, so that their jobs do not land in the next test
            for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(20)
                && Rows("SELECT id FROM Hermes.Event WHERE endpoint IS NOT NULL AND nextRunTime <= DATEADD(SECOND, 1, GETDATE())").Length > 0; Thread.Sleep(100))
            {
            }
            // Every table a test writes is emptied before the seed rows go in. 555 gets no
            // solmezaAgentSettings row, 333 no profile assignment, and every machine gets a users
            // row.
            Hermes.Db.Execute(@"
                DELETE FROM administrators; DELETE FROM adminIdTab; DELETE FROM appSession; DELETE FROM funcAccess; DELETE FROM groupIdMap;
                DELETE FROM userLogon; DELETE FROM machNameTab; DELETE FROM users; DELETE FROM userIpInfo; DELETE FROM machChecks; DELETE FROM serverInfo; DELETE FROM siteParams;
                DELETE FROM scriptIdTab; DELETE FROM scriptAssignment; DELETE FROM scriptPromptVars; DELETE FROM orgCalendarSchedule;
                DELETE FROM Hermes.Event; DELETE FROM Hermes.EventLog; DELETE FROM configLog; DELETE FROM solmezaJobQueue;
                DELETE FROM solmezaAgentSettings; DELETE FROM solmezaProfileAssignment; DELETE FROM solmezaProfile; DELETE FROM solmezaProgress;
                DELETE FROM solmezaHistory; DELETE FROM solmezaFileSelection;
                " + WebRequests.MaryAndSam(true) + @"
                INSERT INTO funcAccess (id, adminGroupId) VALUES (3400102, 101);
                INSERT INTO funcAccess (id, adminGroupId) VALUES (3400202, 101);
                INSERT INTO funcAccess (id, adminGroupId) VALUES (3400204, 101);
                INSERT INTO groupIdMap (adminName, groupId) VALUES ('sam', 'g');
                INSERT INTO userLogon (agentGuid, loginName, sessionId, logonId) VALUES (111, 'portalUser', 20000004, 0);
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000004, 0, 102, '1', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (111, 'pc1', 'g');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (222, 'pc2', 'g');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (333, 'pc3', 'g');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (444, 'pc4', 'g');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (555, 'pc5', 'g');
                INSERT INTO users (agentGuid) SELECT agentGuid FROM machNameTab;
                INSERT INTO userIpInfo (agentGuid, osType, osInfo) VALUES (333, 'Linux', 'Debian 12');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo) VALUES (111, '7', 'Windows 7 Professional');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo) VALUES (222, 'Mac OS X', 'Mac OS X 10.6.8');
                INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (1158, 'SOLMEZAInstallCDP');
                INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (1159, 'SOLMEZAUninstallCDP');
                INSERT INTO solmezaAgentSettings (agentGuid, installState, awsSessionKey, cdpEnabled) VALUES (111, 'Installed', 'k111', 0);
                INSERT INTO solmezaAgentSettings (agentGuid, installState, awsSessionKey, cdpEnabled) VALUES (222, 'Installed', 'k222', 1);
                INSERT INTO solmezaAgentSettings (agentGuid, installState, awsSessionKey, cdpEnabled) VALUES (333, 'Installed', 'k333', 0);
                INSERT INTO solmezaAgentSettings (agentGuid, installState, cdpEnabled) VALUES (444, 'Installing', 0);
                INSERT INTO solmezaProfile (guid, name) VALUES ('00000000-0000-0000-0000-000000000001', 'P');
                INSERT INTO solmezaProfileAssignment (agentGuid, profileGuid) VALUES (111, '00000000-0000-0000-0000-000000000001');
                INSERT INTO solmezaProfileAssignment (agentGuid, profileGuid) VALUES (222, '00000000-0000-0000-0000-000000000001');
                INSERT INTO solmezaProfileAssignment (agentGuid, profileGuid) VALUES (444, '00000000-0000-0000-0000-000000000001');
                INSERT INTO siteParams (serverName, sessionPeriod) VALUES ('kserver1', 1800);
                INSERT INTO serverInfo (serverName, userProfiles) VALUES ('kserver1', '" + UserProfiles + "');");
        }

        /// <summary>Calls the handler registered at url (/SOLMEZA/ASPx/folder/Name.ashx); returns what it answered.</summary>
        public string Call(string url, string session, string query = "", string form = null)
        {
            // The handler type is looked up before the request begins.
            IHttpHandler handler = WebRequests.Handler(Hermes.Db.RepoRoot, url);
            var output = new StringWriter();
            // Begin makes this request HttpContext.Current, which ProcessRequest reads, so it must
            // come first.
            WebRequests.Begin(new SiteRequest(url, query, session, form, output));
            // as in the site: the handler runs where Response.End aborts it
            WebRequests.Run(() => handler.ProcessRequest(HttpContext.Current));
            // Holds whatever the handler wrote before Response.End stopped it.
            return output.ToString();
        }

        public string[] Rows(string sql) => Hermes.Db.Rows(sql);

        /// <summary>The job-queue rows once the Hermes runner has run the due endpoint events (or after 20 s).</summary>
        public string[] JobQueue(int expected) => WebRequests.WaitFor(expected,
            () => Rows("SELECT CONVERT(varchar(26), agentGuid), action, startType, adminId, sessionId, scriptVariables FROM solmezaJobQueue ORDER BY agentGuid"));
    }

    /// <summary>
    /// Classes in this collection share one SchedulingSite, and xUnit runs them one at a time, so
    /// tests never race on the shared database.
    /// </summary>
    [CollectionDefinition("Scheduling site")]
    public class SchedulingSiteCollection : ICollectionFixture<SchedulingSite>
    {
    }
}
