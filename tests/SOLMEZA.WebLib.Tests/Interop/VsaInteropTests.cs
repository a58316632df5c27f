/*
 * Tests the VSA interop layer against a database seeded once for the "VSA database" collection:
 * sessions, admin lookup, function and agent access checks, script scheduling, config and admin
 * logs, and agent name, OS and path lookups. VsaDatabase seeds two admins (ids 10 and 11), a live
 * session for each, a portal logon without an admin, two agents with OS rows, and site parameters.
 * Tests that need a request call Request, which signs in with a session cookie and query and
 * returns the writer the response goes to. The database instance lives for the whole collection,
 * so rows a test inserts remain for later tests unless it deletes them, as the AgentPath test
 * does.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.DBData;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.Utility.Session;
using Tests.Shared;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    /// <summary>The SQL Server stand-in with a few VSA admins, sessions and agents.</summary>
    public class VsaDatabase : SeededDatabase
    {
        /// <summary>
        /// Sessions 20000001 (admin 10, group 100, partition 1) and 20000002 (admin 11, group 101,
        /// partition 7) expire one hour after seeding. Admin 11 is mapped to machine group groupA,
        /// the group of agent 111. Session 20000004 exists only in userLogon, as a login on agent
        /// 333 with no admin. The sessionPeriod of 1800 seconds sets the expected renewal length.
        /// </summary>
        public VsaDatabase() : base(@"
                INSERT INTO administrators (adminName, firstName, lastName, adminType, lastAdminScopeStr, partitionStr) VALUES ('mary', 'Mary', 'Master', 2, 'Master', '1');
                INSERT INTO administrators (adminName, firstName, lastName, adminType, lastAdminScopeStr, partitionStr) VALUES ('sam', 'Sam', 'Standard', 1, 'Sams', '7');
                INSERT INTO adminIdTab (adminId, adminName) VALUES (10, 'mary');
                INSERT INTO adminIdTab (adminId, adminName) VALUES (11, 'sam');
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000001, 10, 100, '1', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000002, 11, 101, '7', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO funcAccess (id, adminGroupId) VALUES (3400102, 101);
                INSERT INTO groupIdMap (adminName, groupId) VALUES ('sam', 'groupA');
                INSERT INTO userLogon (agentGuid, loginName, sessionId, logonId) VALUES (333, 'portalUser', 20000004, 0);
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (111, 'pc1', 'groupA');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (222, 'mac2', 'groupB');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo, loginName) VALUES (111, 'XP', 'Windows XP Professional', 'bob');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo, loginName) VALUES (222, 'Mac OS X', 'Mac OS X 10.6.8', 'SYSTEM');
                INSERT INTO siteParams (serverName, sessionPeriod) VALUES ('kserver1', 1800);")
        {
        }
    }

    /// <summary>
    /// xUnit creates one VsaDatabase for every class marked with this collection name and runs
    /// those classes one after another.
    /// </summary>
    [CollectionDefinition("VSA database")]
    public class VsaDatabaseCollection : ICollectionFixture<VsaDatabase>
    {
    }

    [Collection("VSA database")]
    public class VsaInteropTests : RequestTests
    {
        private readonly SqlServerStandIn m_db;

        /// <summary>
        /// The base class gets the same database that m_db keeps, so requests and direct SQL checks
        /// see the same rows.
        /// </summary>
        public VsaInteropTests(VsaDatabase database) : base(database.Db)
        {
            m_db = database.Db;
        }

        /// <summary>A request as the web module receives it; returns what the response has written.</summary>
        private static StringWriter Request(string query, string sessionCookie = null)
        {
            var output = new StringWriter();
            // SignIn sets up the current request from the cookie and query, and the static calls
            // in the tests then read from it.
            WebRequests.SignIn(sessionCookie, query, output);
            return output;
        }

        /// <summary>
        /// The cases trace the precedence. apiLogonGuid wins over cookie 20000002, since its last
        /// segment gives the expected 20000001. The cookie wins when there is no guid, the
        /// sessionId parameter is used without a cookie, and nothing at all gives 0.
        /// </summary>
        [Theory]
        [InlineData("apiLogonGuid=3F2504E0-4F89-11D3-9A0C-20000001", "20000002", 20000001)]
        [InlineData("", "20000002", 20000002)]
        [InlineData("sessionId=20000001", null, 20000001)]
        [InlineData("", null, 0)]
        public void GetSessionIdTakesApiLogonGuidThenCookieThenParameter(string query, string cookie, int expected)
        {
            Request(query, cookie);
            Assert.Equal(expected, VSASession.GetSessionId());
        }

        [Fact]
        public void NonNumericSessionIdIsRefused()
        {
            // A cookie containing SQL text is expected to give session 0 plus a JSON "Invalid
            // SessionId" message in the response.
            StringWriter output = Request("", "1 OR 1=1");
            Assert.Equal(0, VSASession.GetSessionId());
            Assert.Contains("\"Invalid SessionId\"", output.ToString());
        }

        [Fact]
        public void LoggedInAdminComesFromTheSessionCookie()
        {
            Request("", "20000002");
            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo();
            Assert.Equal(new object[] { 11, "sam", AdminInfo.AccountType.StandardAdmin, "7", "Sams", "Sam Standard" },
                new object[] { admin.ID, admin.Name, admin.AdminType, admin.PartitionId, admin.SessionScope, admin.FullName });
            // The second call is expected to return the same instance, so the admin is cached for
            // the request.
            Assert.Same(admin, AdminInfo.GetLoggedInAdminInfo());
            // Positive because the seeded session expires an hour after seeding.
            Assert.True(VSASession.GetMilliSecondUntilSessionExpires() > 0);
        }

        /// <summary>
        /// Session 20000004 has no admin but has a logon row, so it is expected to be a valid
        /// portal user named by its agent guid. An unknown session gives an invalid admin that
        /// still reports StandardAdmin and an empty name.
        /// </summary>
        [Theory]
        [InlineData("20000004", true, "333", AdminInfo.AccountType.RemoteVSAUserLogin)]
        [InlineData("20000099", false, "", AdminInfo.AccountType.StandardAdmin)]
        public void SessionWithoutAdminIsAPortalUserOrNobody(string session, bool valid, string name, AdminInfo.AccountType type)
        {
            Request("", session);
            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo();
            Assert.Equal(new object[] { valid, name, type }, new object[] { admin.IsValid, admin.Name, admin.AdminType });
            // LoginName may be null for the invalid case, so it is coalesced to "" before
            // comparing.
            Assert.Equal(valid ? "portalUser" : "", admin.LoginName ?? "");
        }

        [Fact]
        public void PageRequestsNeedALiveSessionWhichEachPageKeepsAlive()
        {
            // This session expired five minutes ago, so the first validation is expected to answer
            // 401.
            m_db.Execute("INSERT INTO appSession (appSessionId, adminId, adminGroupId, sessionexpiration) VALUES (20000005, 11, 101, DATEADD(MINUTE, -5, GETDATE()))");
            Request("", "20000005");
            SessionValidator.ValidateHttpRequest(null);
            Assert.Equal(401, HttpContext.Current.Response.StatusCode);

            // Renewal sets the expiry from sessionPeriod: 1800 seconds, or 1,800,000 ms. The range
            // below therefore allows up to 10 seconds to pass between renewal and the check.
            SessionValidator.UpdateSessionExpiration();
            Request("", "20000005");
            SessionValidator.ValidateHttpRequest(null);
            Assert.Equal(200, HttpContext.Current.Response.StatusCode);
            Assert.InRange(VSASession.GetMilliSecondUntilSessionExpires(), 1790000, 1800000);
        }

        [Fact]
        public void AdminByIdWorksWithoutHttpContext()
        {
            AdminInfo found = null, missing = null;
            // A new thread has no HttpContext.Current, so this checks that lookup by id does not
            // need a request. Id 12 is not in adminIdTab and gives an invalid admin.
            var serviceThread = new Thread(() => { found = AdminInfo.GetAdminInfoById(10); missing = AdminInfo.GetAdminInfoById(12); });
            serviceThread.Start();
            serviceThread.Join();
            Assert.True(found.IsMaster);
            Assert.Equal("mary", found.Name);
            Assert.False(missing.IsValid);
        }

        [Theory]
        [InlineData("20000001", true)]
        [InlineData("20000002", false)]
        public void FunctionAccessEndsTheResponseOnlyWhenDenied(string session, bool granted)
        {
            // Both checks write to the same output. A granted session leaves it empty, and a
            // denied one is expected to produce exactly one denial, not one per check.
            StringWriter output = Request("", session);
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(VSASession.GetSessionId(), FunctionAccess.TabId.v_pridavex_online_backup, FunctionAccess.FunctionId.KoApiSchedule);
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(VSASession.GetSessionId(), FunctionAccess.TabId.OnlineBackup);
            Assert.Equal(granted ? "" : "{ \"success\": false, \"msg\": \"You do not have rights to this page\" }", output.ToString());
        }

        [Fact]
        public void TabAccessNeedsASessionWithARole()
        {
            // Session 20000099 has no appSession row, so it has no role to check the tab against.
            StringWriter output = Request("", "20000099");
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(VSASession.GetSessionId(), FunctionAccess.TabId.OnlineBackup);
            Assert.Contains("You do not have rights to this page", output.ToString());
        }

        /// <summary>
        /// Admin 10's session reaches agent 222 in groupB. Admin 11 reaches only agent 111 in its
        /// mapped groupA. A guid with SQL appended is denied, an empty guid reports no agent, and
        /// the portal session reaches only its own agent 333.
        /// </summary>
        [Theory]
        [InlineData("20000001", "222", null)]
        [InlineData("20000002", "111", null)]
        [InlineData("20000002", "222", "You do not have rights to this agent")]
        [InlineData("20000002", "111 OR 1=1", "You do not have rights to this agent")]
        [InlineData("20000002", "", "No agent was specified")]
        [InlineData("20000004", "333", null)]
        [InlineData("20000004", "111", "You do not have rights to this agent")]
        public void AgentGuidAccessLetsAdminsReachOnlyTheirAgents(string session, string agentGuid, string denial)
        {
            StringWriter output = Request("", session);
            AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid);
            Assert.Equal(denial == null ? "" : "{ \"success\": false, \"msg\": \"" + denial + "\" }", output.ToString());
        }

        [Theory]
        [InlineData("solmezaJobQueue", true)]
        [InlineData("vAgentLabel", false)]
        public void DoesTableExistFindsOnlyUserTables(string table, bool exists)
        {
            Assert.Equal(exists, SchemaQuery.DoesTableExist(table));
        }

        [Fact]
        public void ScheduleScriptWithAPromptWritesTheAssignmentAndItsVariables()
        {
            // The prompt belongs to the same script, 1154, that is scheduled below; the second
            // variable is left without a value.
            var prompt = new ScriptPrompt { ScriptId = 1154 };
            prompt.Variables.Add(new ScriptPrompt.Variable { Name = "logPath", Value = @"c:\logs" });
            prompt.Variables.Add(new ScriptPrompt.Variable { Name = "unset" });
            // A fixed time makes the stored execScriptTime comparable as text.
            var when = new DateTime(2030, 1, 2, 3, 4, 5);

            long id = ClassicScheduler.ScheduleScript(1154, "111", when, null, null, null, "sam", ClassicScheduler.HIGH_PRIORITY_CHANNEL, prompt);

            // CONVERT style 120 formats the time as yyyy-mm-dd hh:mi:ss, so the fixed time reads
            // 2030-01-02 03:04:05.
            Assert.Equal("1154|111|2030-01-02 03:04:05|1|0|86400|sam|1", m_db.Scalar(
                "SELECT CONVERT(varchar(10), scriptId) + '|' + CONVERT(varchar(26), agentGuid) + '|' + CONVERT(varchar(19), execScriptTime, 120) + '|' + CONVERT(varchar(10), runCount) + '|' + CONVERT(varchar(10), logLevel) + '|' + CONVERT(varchar(10), execPeriod) + '|' + actionAdmin + '|' + CONVERT(varchar(10), scriptPriority) FROM scriptAssignment WHERE id = " + id));
            // Each MAX(CASE ...) picks one variable's row. ISNULL turns the unset value into "",
            // so the variable is expected to be stored even without a value.
            Assert.Equal(@"logPath=c:\logs;unset=", m_db.Scalar(
                "SELECT MAX(CASE WHEN varName = 'logPath' THEN varName + '=' + varValue END) + ';' + MAX(CASE WHEN varName = 'unset' THEN varName + '=' + ISNULL(varValue, '') END) FROM scriptPromptVars WHERE scriptAssignmentId = " + id));
        }

        [Fact]
        public void ScheduleScriptRefusesAPromptOfAnotherScript()
        {
            // Counting before and after shows the refused call left no assignment row.
            object before = m_db.Scalar("SELECT COUNT(*) FROM scriptAssignment");
            // The prompt is for script 1169, while 1154 is being scheduled.
            Assert.Throws<ClassicScheduler.Failed>(() => ClassicScheduler.ScheduleScript(1154, "111", DateTime.Now, null, null, null, null, null, new ScriptPrompt { ScriptId = 1169 }));
            Assert.Equal(before, m_db.Scalar("SELECT COUNT(*) FROM scriptAssignment"));
        }

        [Fact]
        public void DeleteScriptByIdAlsoRemovesItsHermesSchedules()
        {
            // Agent 111 gets one schedule for script 4711 and one for 4712, and each schedule gets
            // a Hermes.Event copied from it.
            m_db.Execute(@"INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (4711, 'old');
                INSERT INTO scriptAssignment (scriptId, agentGuid) VALUES (4711, 111);
                INSERT INTO orgCalendarSchedule (agentGuid, scriptId) VALUES (111, 4711);
                INSERT INTO orgCalendarSchedule (agentGuid, scriptId) VALUES (111, 4712);
                INSERT INTO Hermes.Event (orgCalendarScheduleId, agentGuid, scriptId) SELECT id, agentGuid, scriptId FROM orgCalendarSchedule");

            ScriptUtilities.DeleteScriptById(4711);

            // "0|0|1|1" means the script and its assignment are gone and so is its Hermes event.
            // Only the schedule and the event of script 4712 are expected to remain, one row each.
            Assert.Equal("0|0|1|1", m_db.Scalar(@"SELECT CONVERT(varchar(5), (SELECT COUNT(*) FROM scriptIdTab WHERE scriptId = 4711) + (SELECT COUNT(*) FROM scriptAssignment WHERE scriptId = 4711))
                + '|' + CONVERT(varchar(5), (SELECT COUNT(*) FROM Hermes.Event WHERE scriptId = 4711))
                + '|' + CONVERT(varchar(5), (SELECT COUNT(*) FROM orgCalendarSchedule)) + '|' + CONVERT(varchar(5), (SELECT COUNT(*) FROM Hermes.Event))"));
        }

        [Fact]
        public void ConfigLogEntriesGoToEachAgentOfTheFilteredTable()
        {
            // The filtered table lists two agents, so two log entries are expected.
            m_db.Execute("CREATE TABLE machineOperator_configLog (agentGuid numeric(26,0)); INSERT INTO machineOperator_configLog VALUES (111); INSERT INTO machineOperator_configLog VALUES (222)");

            ConfigLog.AddEntriesFromFilteredTable("profile assigned", DateTime.Now, "tempdb.dbo.machineOperator_configLog");
            // A 1200-character description is expected to be stored cut to 1000 characters.
            ConfigLog.AddEntry("111", new string('x', 1200));

            Assert.Equal(2, m_db.Scalar("SELECT COUNT(*) FROM configLog WHERE description = 'profile assigned'"));
            Assert.Equal(1000, m_db.Scalar("SELECT MAX(LEN(description)) FROM configLog WHERE agentGuid = 111"));
            // A table name carrying extra SQL is expected to be refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => ConfigLog.AddEntriesFromFilteredTable("x", DateTime.Now, "machChecks; DROP TABLE configLog"));
        }

        [Fact]
        public void FilteredConfigLogAndAdminLogUseTheSignedInAdmin()
        {
            // machChecks lists agent 111 under admin 11 and agent 222 under admin 10. Signed in as
            // admin 11, only agent 111 is expected to be logged.
            m_db.Execute("INSERT INTO machChecks (sessionAdminId, agentGuid) VALUES (11, 111); INSERT INTO machChecks (sessionAdminId, agentGuid) VALUES (10, 222)");
            Request("", "20000002");

            ConfigLog.AddEntriesFromFilteredTable("backup now", DateTime.Now);
            // The admin name in adminLog is also expected to come from the signed-in session.
            AdminLog.AddEntry("renamed a profile");

            Assert.Equal("111", Convert.ToString(m_db.Scalar("SELECT CONVERT(varchar(26), agentGuid) FROM configLog WHERE description = 'backup now'")));
            Assert.Equal(1, m_db.Scalar("SELECT COUNT(*) FROM configLog WHERE description = 'backup now'"));
            Assert.Equal("sam", m_db.Scalar("SELECT adminName FROM adminLog WHERE description = 'renamed a profile'"));
        }

        [Fact]
        public void AgentNameUsesTheLabelOrSaysUnknown()
        {
            // machName and groupName are expected joined with a dot: "pc1" and "groupA" give
            // "pc1.groupA".
            Assert.Equal("pc1.groupA", new AgentName("111").DisplayNameWithDefault);
            var unknown = new AgentName("999");
            Assert.Null(unknown.DisplayName);
            // An agent with no name row gives a null DisplayName, and the default text then names
            // the guid.
            Assert.Equal("Unknown Agent GUID: 999", unknown.DisplayNameWithDefault);
        }

        [Fact]
        public void AgentOsInfoGivesTheOsAndPathSeparator()
        {
            var windows = new AgentOsInfo("111");
            var mac = new AgentOsInfo("222");
            // The Windows agent is expected to give a backslash, doubled when the escaped form is
            // requested. Its named login counts as a logged-in user, while the Mac agent's SYSTEM
            // login does not.
            Assert.Equal(new object[] { WindowsVersion.WindowsXP, @"\", @"\\", true }, new object[] { windows.WindowsVersion, windows.GetAgentPathSeparator(), windows.GetAgentPathSeparator(true), windows.IsUserLoggedIn });
            Assert.Equal(new object[] { MacOSXVersion.SnowLeopard, "/", false }, new object[] { mac.MacOSXVersion, mac.GetAgentPathSeparator(), mac.IsUserLoggedIn });
            // Agent 999 has no OS row, so no separator can be chosen and the call is expected to
            // throw.
            Assert.Throws<AgentOsInfo.UnknownPathSeparatorForOS>(() => new AgentOsInfo("999").GetAgentPathSeparator());
        }

        [Fact]
        public void AgentPathKeepsTheDefaultUntilServerInfoHasARow()
        {
            // With serverInfo empty, the profile path is expected under the default root, joined
            // with the agent guid.
            Assert.Equal(Path.Combine(@"c:\pridavex\UserProfiles", "111"), new AgentPath("111").UserProfilePath);

            // The row's serverName matches the seeded siteParams serverName.
            m_db.Execute(@"INSERT INTO serverInfo (serverName, userProfiles) VALUES ('kserver1', '\\kserver1\pridavex\UserProfiles')");
            try
            {
                var path = new AgentPath("111");
                Assert.Equal(Path.Combine(@"\\kserver1\pridavex\UserProfiles", "111"), path.UserProfilePath);
                Assert.Equal(Path.Combine(path.UserProfilePath, "Audit"), path.UserProfileAuditPath);
            }
            finally
            {
                // Deleting in finally restores the empty serverInfo that the first assertion
                // relies on for later runs.
                m_db.Execute("DELETE FROM serverInfo");
            }
        }
    }
}
