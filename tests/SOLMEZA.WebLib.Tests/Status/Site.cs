using System;
using System.IO;
using System.Reflection;
using System.IO.Compression;
using System.Text;
using System.Web;
using Pridavex.Utility.ConnectionString;
using Tests.Shared;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Status
{
    /// <summary>
    /// The SQL Server stand-in with a VSA of admins and agents with backup history (reset for each test), and the site's
    /// handlers called as the site calls them: the type web.config registers for the URL, the sessionId cookie, Response.End
    /// ending the handler, a web root (inc/timeFmt.txt; the charts' images/) and netchartdir (the ChartDirector stand-in) as in
    /// the site's bin. Admins: mary (master, session 20000001); sam (role 101, denied the dashboard and view storage
    /// functions, sees group g only, session 20000002). Agents, all installed: 111 pc1.g (online, XP; jobs in the last day:
    /// complete, complete with 2 exceptions, skipped; two recurring backups scheduled), 222 mac2.h (offline, Mac; failed twice
    /// in the last day, complete 3 days ago; a backup running, 3 GB sent), 333 srv3.g (never checked in, Linux; a backup queued).
    /// </summary>
    public class StatusSite : IResetFixture, IDisposable
    {
        /// <summary>
        /// Session ids of the seeded admins, sent as the sessionId cookie.
        /// </summary>
        public const string Mary = "20000001", Sam = "20000002";
        /// <summary>
        /// Exact answer a handler gives when the caller's role may not use the page; tests compare
        /// against it whole.
        /// </summary>
        public const string NoRights = "{ \"success\": false, \"msg\": \"You do not have rights to this page\" }";
        /// <summary>
        /// Answer when the agent lies outside the caller's scope or there is no session; some tests
        /// compare only its prefix.
        /// </summary>
        public const string NoAgentRights = "{ \"success\": false, \"msg\": \"You do not have rights to this agent\" }";
        public readonly SqlServerStandIn Db = new SqlServerStandIn();
        /// <summary>
        /// A new folder for each fixture instance, made unique by the Guid and deleted in Dispose.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "web11-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lies under Root and is written to serverInfo.userProfiles, so handlers build agents' log
        /// paths below it.
        /// </summary>
        public readonly string UserProfiles;
        /// <summary>
        /// Set by each CallForBytes so tests can inspect the response, such as its content type.
        /// </summary>
        public HttpResponse LastResponse;

        public StatusSite()
        {
            WebRequests.UseTestFolderAsApp();
            UserProfiles = Path.Combine(Root, "UserProfiles");
            // Handlers read inc/timeFmt.txt through MapPath, which Request resolves under Root.
            WebRequests.CopyTimeFmt(Db.RepoRoot, Root);
            // The DLL handed out whenever the runtime fails to find netchartdir by itself.
            string chartDirector = Path.Combine(Db.RepoRoot, "stubs", "netchartdir", "bin", "Debug", "netchartdir.dll");
            // Builds the stub project only when its DLL is missing.
            StandInProcess.BuildIfMissing(Db.RepoRoot, "stubs/netchartdir/netchartdir.csproj", "stubs/netchartdir/bin/Debug/netchartdir.dll");
            // Only netchartdir is answered; returning null for any other name leaves that load to
            // fail as usual. The handler stays subscribed for the life of the app domain.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => new AssemblyName(e.Name).Name == "netchartdir" ? Assembly.LoadFrom(chartDirector) : null;
        }

        public void Dispose()
        {
            Db.Dispose();
            // Removes the root and everything tests wrote under it, including files placed in
            // UserProfiles.
            Directory.Delete(Root, true);
        }

        public void Reset()
        {
            // Set on every reset because ConnectionFactory is static, and the scheduling fixture
            // points it at its own database.
            ConnectionFactory.ConnectionString = Db.ConnectionString;
            // Tables are emptied before the inserts, and every time is relative to GETUTCDATE, so
            // the 1-day, 24-hour and 4-day windows the tests use hold whenever they run. Agent 333
            // gets no agentState row, which makes it one that never checked in.
            // solmezaAdminSettings stays empty, so the dashboard falls back to its default window.
            Db.Execute(@"
                DELETE FROM administrators; DELETE FROM adminIdTab; DELETE FROM appSession; DELETE FROM funcAccess; DELETE FROM groupIdMap;
                DELETE FROM machNameTab; DELETE FROM users; DELETE FROM agentState; DELETE FROM userIpInfo; DELETE FROM siteParams; DELETE FROM serverInfo;
                DELETE FROM scriptAssignment; DELETE FROM scriptPromptVars; DELETE FROM configLog; DELETE FROM Hermes.Event;
                DELETE FROM solmezaAgentSettings; DELETE FROM solmezaHistory; DELETE FROM solmezaError; DELETE FROM solmezaProgress;
                DELETE FROM solmezaJobQueue; DELETE FROM solmezaAdminSettings;
                " + WebRequests.MaryAndSam(false) + @"
                INSERT INTO funcAccess (id, adminGroupId) VALUES (3400101, 101);
                INSERT INTO funcAccess (id, adminGroupId) VALUES (3400401, 101);
                INSERT INTO groupIdMap (adminName, groupId) VALUES ('sam', 'g');
                INSERT INTO siteParams (serverName, sessionPeriod) VALUES ('kserver1', 1800);
                INSERT INTO serverInfo (serverName, userProfiles) VALUES ('kserver1', '" + UserProfiles + @"');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (111, 'pc1', 'g');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (222, 'mac2', 'h');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (333, 'srv3', 'g');
                INSERT INTO users (agentGuid, tzOffsetMin) SELECT agentGuid, 0 FROM machNameTab;
                INSERT INTO agentState (agentGuid, online) VALUES (111, 1);
                INSERT INTO agentState (agentGuid, online) VALUES (222, 0);
                INSERT INTO userIpInfo (agentGuid, osType, osInfo) VALUES (111, 'XP', 'Windows XP');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo) VALUES (222, 'Mac OS X', 'Mac OS X 10.6.8');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo) VALUES (333, 'Linux', 'Debian 12');
                INSERT INTO solmezaAgentSettings (agentGuid, installState) SELECT agentGuid, 'Installed' FROM machNameTab;
                INSERT INTO solmezaHistory (agentGuid, jobType, startType, startTime, endTime, status, exceptionCount, totalDataTransferredBytes, totalDataStorageUsedActualBytes, taskId)
                    VALUES (111, 'Backup', 'Scheduled', DATEADD(HOUR, -3, GETUTCDATE()), DATEADD(HOUR, -2, GETUTCDATE()), 'Success', 0, 1000, 5000, 1);
                INSERT INTO solmezaHistory (agentGuid, jobType, startType, startTime, endTime, status, exceptionCount, totalDataStorageUsedActualBytes, taskId)
                    VALUES (111, 'Backup', 'Scheduled', DATEADD(HOUR, -5, GETUTCDATE()), DATEADD(HOUR, -4, GETUTCDATE()), 'Success', 2, 4000, 2);
                INSERT INTO solmezaHistory (agentGuid, jobType, startType, startTime, endTime, status, exceptionCount, taskId)
                    VALUES (111, 'Backup', 'Manual', DATEADD(HOUR, -7, GETUTCDATE()), DATEADD(HOUR, -7, GETUTCDATE()), 'Skipped', 0, 3);
                INSERT INTO solmezaHistory (agentGuid, jobType, startType, startTime, endTime, status, exceptionCount, taskId)
                    VALUES (222, 'Backup', 'Scheduled', DATEADD(HOUR, -6, GETUTCDATE()), DATEADD(HOUR, -6, GETUTCDATE()), 'Failed', 1, 4);
                INSERT INTO solmezaHistory (agentGuid, jobType, startType, startTime, endTime, status, exceptionCount, taskId)
                    VALUES (222, 'Backup', 'Scheduled', DATEADD(HOUR, -8, GETUTCDATE()), DATEADD(HOUR, -8, GETUTCDATE()), 'Failed', 0, 5);
                INSERT INTO solmezaHistory (agentGuid, jobType, startType, startTime, endTime, status, exceptionCount, totalDataStorageUsedActualBytes, taskId)
                    VALUES (222, 'Backup', 'Scheduled', DATEADD(DAY, -3, GETUTCDATE()), DATEADD(DAY, -3, GETUTCDATE()), 'Success', 0, 700, 6);
                INSERT INTO solmezaError (solmezaHistoryId, name, details) SELECT id, 'AgentWentOffline', 'The agent went offline.' FROM solmezaHistory WHERE taskId = 4;
                INSERT INTO solmezaProgress (agentGuid, jobType, startType, startTime, lastUpdated, currentDataTransferredBytes, percentComplete, numberOfFiles, numberOfFilesTransferred, totalDataBytes)
                    VALUES (222, 'Backup', 'Manual', DATEADD(MINUTE, -10, GETUTCDATE()), GETUTCDATE(), 3000000000, 40, 100, 40, 7500000000);
                INSERT INTO solmezaJobQueue (agentGuid, action, startType) VALUES (333, 'Backup', 'Manual');
                INSERT INTO Hermes.Event (agentGuid, rowDesc, nextRunTime) VALUES (111, 'Recurring Online Backup', DATEADD(HOUR, 29, GETUTCDATE()));
                INSERT INTO Hermes.Event (agentGuid, rowDesc, nextRunTime) VALUES (111, 'Recurring Online Backup', DATEADD(HOUR, 5, GETUTCDATE()));");
        }

        /// <summary>Calls the handler registered at url (/SOLMEZA/ASPx/folder/Name.ashx); returns what it answered (unzipped).</summary>
        public string Call(string url, string session, string query = "")
        {
            byte[] answer = CallForBytes(url, session, query);
            // 0x1f 0x8b is the gzip signature; a handler that compresses its answer leaves gzip
            // bytes, which are inflated before being read as text.
            if (answer.Length > 2 && answer[0] == 0x1f && answer[1] == 0x8b)
            {
                using (var unzipped = new StreamReader(new GZipStream(new MemoryStream(answer), CompressionMode.Decompress)))
                {
                    return unzipped.ReadToEnd();
                }
            }
            // Uncompressed answers are read as UTF-8.
            return Encoding.UTF8.GetString(answer);
        }

        public byte[] CallForBytes(string url, string session, string query = "")
        {
            IHttpHandler handler = WebRequests.Handler(Db.RepoRoot, url);
            // The request maps virtual paths under Root and stores the answer's bytes.
            var request = new Request(url, query, session, Root);
            // Kept so tests can check the response after the call returns.
            LastResponse = WebRequests.Begin(request).Response;
            // as in the site: the handler runs where Response.End aborts it; at the end the response's filters (gzip) are closed
            WebRequests.Run(() => handler.ProcessRequest(HttpContext.Current), true);
            // The bytes arrive through the Request's SendResponse overrides; ToArray copies all of
            // them whatever the stream's position.
            return request.Output.ToArray();
        }

        public string[] Rows(string sql) => Db.Rows(sql);
    }

    /// <summary>A browser's GET with the sessionId cookie as the web server hands it to ASP.NET; keeps the answer's bytes.</summary>
    internal class Request : SiteRequest
    {
        /// <summary>
        /// Folder that virtual paths are mapped into.
        /// </summary>
        private readonly string m_root;
        /// <summary>
        /// Collects every byte of the response, whether it was sent from memory or from a file.
        /// </summary>
        public readonly MemoryStream Output = new MemoryStream();

        public Request(string url, string query, string session, string root) : base(url, query, session)
        {
            m_root = root;
        }

        /// <summary>
        /// The leading slash is trimmed because Path.Combine returns a rooted second part
        /// unchanged, which would bypass m_root.
        /// </summary>
        public override string MapPath(string path) { return Path.Combine(m_root, path.TrimStart('/')); }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            byte[] file = File.ReadAllBytes(filename);
            // A negative length means the rest of the file: a 100-byte file at offset 10 with
            // length -1 writes 90 bytes. The whole file is read first, and the int casts hold only
            // below 2 GB.
            Output.Write(file, (int)offset, length < 0 ? file.Length - (int)offset : (int)length);
        }
    }

    /// <summary>
    /// xUnit gives every class marked Collection("Status site") one shared StatusSite instance and
    /// runs those classes one after another.
    /// </summary>
    [CollectionDefinition("Status site")]
    public class StatusSiteCollection : ICollectionFixture<StatusSite>
    {
    }
}
