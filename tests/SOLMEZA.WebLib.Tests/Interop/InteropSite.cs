using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    /// <summary>
    /// The SQL Server stand-in with the VSA's admins, sessions and agents, and the VSA web site's folder (the application path):
    /// mary (admin 10, master, session 20000001, role 100), sam (admin 11, groupA, session 20000002, role 101 - denied the command
    /// shell and the schedule function), the portal user of agent 333 (session 20000004), an expired session 20000005 (mary);
    /// agents 111 pc1.groupA (Windows XP, online, remote control allowed), 222 mac2.groupB (Mac OS X 10.6, offline), 333 pc3.groupA.
    /// </summary>
    public class InteropSite : SeededDatabase
    {
        public readonly string WebRoot;

        /// <summary>
        /// Session expiries are set from GETDATE at seeding, so 20000001 and 20000002 stay valid
        /// for an hour of test run, and 20000005 has already expired. 333 has no agentState row, so
        /// it has never checked in. sessionPeriod 1800 is the number of seconds LiveConnectTests
        /// expects a session to be extended by.
        /// </summary>
        public InteropSite() : base(@"
                INSERT INTO administrators (adminName, firstName, lastName, adminType, lastAdminScopeStr, partitionStr, sessionId) VALUES ('mary', 'Mary', 'Master', 2, 'Master', '1', 20000001);
                INSERT INTO administrators (adminName, firstName, lastName, adminType, lastAdminScopeStr, partitionStr, sessionId) VALUES ('sam', 'Sam', 'Standard', 1, 'Sams', '1', 20000002);
                INSERT INTO adminIdTab (adminId, adminName) VALUES (10, 'mary');
                INSERT INTO adminIdTab (adminId, adminName) VALUES (11, 'sam');
                INSERT INTO adminDefaults (adminName, langId, agentHoverDelay) VALUES ('mary', 1, 500);
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000001, 10, 100, '1', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000002, 11, 101, '1', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000005, 10, 100, '1', DATEADD(MINUTE, -5, GETDATE()));
                INSERT INTO adminGroupAcl (adminId, adminGroupId) VALUES (11, 101);
                INSERT INTO funcAccess (id, adminGroupId) VALUES (170600, 101);
                INSERT INTO funcAccess (id, adminGroupId) VALUES (3400102, 101);
                INSERT INTO groupIdMap (adminName, groupId) VALUES ('sam', 'groupA');
                INSERT INTO userLogon (agentGuid, loginName, sessionId, logonId, userPassword) VALUES (333, 'portalUser', 20000004, 0, 'covermachine1');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (111, 'pc1', 'groupA');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (222, 'mac2', 'groupB');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (333, 'pc3', 'groupA');
                INSERT INTO users (agentGuid, agentFlags, suspendAgent, PrimaryKServer, SecondaryKServer, KserverPort, agentVersion) VALUES (111, 1, 0, '127.0.0.1', '127.0.0.2', 5721, 6000000);
                INSERT INTO users (agentGuid, agentFlags, suspendAgent, PrimaryKServer, agentVersion) VALUES (222, 0, 1, '127.0.0.1', 6000000);
                INSERT INTO users (agentGuid, agentVersion) VALUES (333, 6000000);
                INSERT INTO agentState (agentGuid, online) VALUES (111, 1);
                INSERT INTO agentState (agentGuid, online) VALUES (222, 0);
                INSERT INTO userIpInfo (agentGuid, ipAddress, osType, osInfo, loginName) VALUES (111, '10.0.0.11', 'XP', 'Windows XP Professional', 'bob');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo, loginName) VALUES (222, 'Mac OS X', 'Mac OS X 10.6.8', '');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo) VALUES (333, '7', 'Windows 7');
                INSERT INTO auditRsltCpu (agentGuid, cpuDesc, cpuCount) VALUES (222, 'Intel Core 2 Duo', 2);
                INSERT INTO siteParams (serverName, sessionPeriod, vsaCountry, passReuseCnt) VALUES ('kserver1', 1800, 'NETHERLANDS', 2);
                INSERT INTO serverInfo (serverName, listenPort) VALUES ('kserver1', 5721)")
        {
            // The site reads its files from the application path, so fixture files are written
            // there.
            WebRoot = HttpRuntime.AppDomainAppPath;
            Write("inc/timeFmt.txt", "<% time24 = true; %>");
            Write("install/kaddon_kes.xml", "<addon />");
            Write("js/a.js", "var a = 1;");
            // All four plugins get the same tags, and only CommandLine has MacEnabled false. A Mac
            // browser therefore gets an empty tag for it: "np,np,,np".
            Write("LiveConnect/plugins.json", "{" + string.Join(",", new[] { "DesktopThumbnail", "FileManager", "CommandLine", "LiveConnectRelay" }.Select(p =>
                string.Format("\"{0}\": {{ \"DisabledTag\": \"off\", \"NPTag\": \"np\", \"NPTagForMacAgent\": \"npmac\", \"CombinedTag\": \"ax\", \"CombinedTagForMacAgent\": \"axmac\", \"MacEnabled\": {1} }}",
                    p, p == "CommandLine" ? "false" : "true"))) + "}");
        }

        /// <summary>
        /// Missing folders are created first. WriteAllText overwrites, so another fixture instance
        /// rewrites the same files.
        /// </summary>
        private void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(WebRoot, path)));
            File.WriteAllText(Path.Combine(WebRoot, path), text);
        }

        public string[] Rows(string sql) => Db.Rows(sql);
    }

    /// <summary>
    /// xUnit builds one InteropSite for every class in this collection and disposes it after the
    /// last.
    /// </summary>
    [CollectionDefinition("Interop VSA site")]
    public class InteropSiteCollection : ICollectionFixture<InteropSite>
    {
    }

    /// <summary>Base of the test classes.</summary>
    public abstract class InteropTests : RequestTests
    {
        protected readonly InteropSite Site;

        protected InteropTests(InteropSite site) : base(site.Db)
        {
            Site = site;
        }
    }

    /// <summary>The Live Connect web application (its Global.asax), started: plugins from plugins.json, one KLC service.</summary>
    public class LiveConnectSite : LiveConnectApplication
    {
        /// <summary>
        /// The base application reads this path at start; it points into the fixture's files.
        /// </summary>
        protected override string PluginsJSONFile { get { return Path.Combine(HttpRuntime.AppDomainAppPath, "LiveConnect", "plugins.json"); } }

        public override ServiceResourceList LoadServices()
        {
            return new ServiceResourceList { "DllLiveConnectHost" };
        }

        public static LiveConnectSite Started()
        {
            var site = new LiveConnectSite();
            // With no web server to raise it, the start event is called directly. Each call gives
            // a freshly started application.
            site.Application_Start(site, EventArgs.Empty);
            return site;
        }

        /// <summary>A request for a page of the site, through the application's events around the page.</summary>
        public Visit Serve(Visit visit, System.Web.UI.Page page)
        {
            // The three calls run as one step in the order the pipeline uses. A Response.End in
            // the pre-request event or the page ends the step before the events after it.
            return visit.Run(() =>
            {
                KLCApplication_PreRequestHandlerExecute(this, EventArgs.Empty);
                page.ProcessRequest(HttpContext.Current);
                KLCApplication_PostRequestHandlerExecute(this, EventArgs.Empty);
            });
        }
    }

    /// <summary>
    /// A browser request to the VSA web site (http://localhost:Port/page) as the web server hands it to ASP.NET, with the sessionId
    /// cookie, a user agent and an If-None-Match header; keeps the status, headers and body it is answered with.
    /// </summary>
    public class Visit : SiteRequest
    {
        private readonly string m_userAgent, m_ifNoneMatch;
        private readonly int m_port;
        public readonly NameValueCollection Sent = new NameValueCollection();
        public readonly StringBuilder Body = new StringBuilder();
        public int Status;

        /// <summary>
        /// The port defaults to 80. The headers left null are not sent.
        /// </summary>
        public Visit(string page, string query, string session, string userAgent = null, string ifNoneMatch = null, int port = 80)
            : base("/" + page, query, session)
        {
            m_userAgent = userAgent;
            m_ifNoneMatch = ifNoneMatch;
            m_port = port;
            // while a handler runs, Response.End ends it (as in the web server's pipeline)
            WebRequests.Begin(this);
        }

        public override int GetLocalPort() { return m_port; }
        public override string GetServerName() { return "localhost"; }
        /// <summary>
        /// Only these two headers are overridden; every other known header comes from the base
        /// request.
        /// </summary>
        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderUserAgent) return m_userAgent;
            if (index == HeaderIfNoneMatch) return m_ifNoneMatch;
            return base.GetKnownRequestHeader(index);
        }
        /// <summary>
        /// Only the code is kept; the description is dropped.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
        /// <summary>
        /// Headers are kept by name so tests can read them. A header sent twice keeps its last
        /// value.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value) { Sent[GetKnownResponseHeaderName(index)] = value; }
        public override void SendUnknownResponseHeader(string name, string value) { Sent[name] = value; }
        public override void SendResponseFromMemory(byte[] data, int length) { Body.Append(Encoding.UTF8.GetString(data, 0, length)); }
        public override void SendResponseFromFile(string filename, long offset, long length) { Body.Append(File.ReadAllText(filename).Substring((int)offset, (int)length)); }

        /// <summary>Runs a handler step in the request; a Response.End inside it ends the request.</summary>
        public Visit Run(Action step)
        {
            WebRequests.Run(step);
            return this;
        }
    }
}
