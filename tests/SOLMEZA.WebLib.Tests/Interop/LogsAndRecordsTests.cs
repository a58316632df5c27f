/*
 * Exercises the record writers on the shared seeded site: config-log entries for an admin's
 * checked agents, script and remote-control log rows, logon and contact updates, temp data, IP
 * country lookup and password rules. Each test starts by clearing or resetting the rows it reads,
 * so rows left by other tests in the collection don't count. The tests that change site parameters
 * put them back in finally.
 */
using System;
using System.Linq;
using Pridavex.SB.VSAInterop.Contact;
using Pridavex.SB.VSAInterop.DBData;
using Pridavex.SB.VSAInterop.Log;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    [Collection("Interop VSA site")]
    public class LogsAndRecordsTests : InteropTests
    {
        public LogsAndRecordsTests(InteropSite site) : base(site) { }

        [Fact]
        public void EachCallbackWritesItsOwnEntryForEachAgentOfTheAdminsChecks()
        {
            // machChecks pairs an admin id with an agent: sam (11) has 111 and 333, mary (10) has
            // 222. Under sam's session, 222 must not get entries.
            Site.Db.Execute("DELETE FROM configLog; DELETE FROM machChecks; INSERT INTO machChecks VALUES (11, 111); INSERT INTO machChecks VALUES (11, 333); INSERT INTO machChecks VALUES (10, 222)");

            // Each of the two callbacks builds a description from the agentGuid and yields its own
            // row, giving two entries per agent.
            new Visit("x.aspx", "", "20000002").Run(() => ConfigLog.AddEntriesFromFilteredTable("unused", DateTime.Now, "machChecks", true, a => "first " + a, a => "second " + a));

            Assert.Equal(new[] { "111|first 111", "111|second 111", "333|first 333", "333|second 333" },
                Site.Rows("SELECT CONVERT(varchar(26), agentGuid), description FROM configLog ORDER BY agentGuid, description"));
        }

        [Fact]
        public void LogWritersNameTheScriptAndTheAdmin()
        {
            Site.Db.Execute("DELETE FROM scriptlog; DELETE FROM rcLog; INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (777, 'Collect logs')");

            // Admin id 11 is expected to come back as sam's name, and script 777 as its name from
            // scriptIdTab.
            new ScriptLog().AddEntry("111", 777, 11, "ran");
            RemoteControlLog.AddEntry("111", "mary", "call 42", RemoteControlLog.LogType.KVNC);
            RemoteControlLog.AddEntry("111", "mary", new DateTime(2030, 1, 1), 90000, RemoteControlLog.LogType.WinVNC);

            Assert.Equal(new[] { "111|Collect logs|sam|ran|777" }, Site.Rows("SELECT CONVERT(varchar(26), agentGuid), scriptName, actionAdmin, description, scriptId FROM scriptlog"));
            // KVNC rows get type 205, no duration and the call text. WinVNC rows get type 201, the
            // given 90000 duration and no description.
            Assert.Equal(new[] { "201|90000|-|mary", "205|0|call 42|mary" }, Site.Rows("SELECT type, duration, ISNULL(description, '-'), adminName FROM rcLog ORDER BY type"));
        }

        [Fact]
        public void LogonChangesKeepOneCoverOnThePasswordAndCheckTheRecentPasswords()
        {
            Site.Db.Execute(@"UPDATE userLogon SET loginName = 'portalUser', userPassword = 'covermachine1' WHERE agentGuid = 333; DELETE FROM adminPasswords;
                INSERT INTO adminPasswords (adminId, adminPassword, eventTime) VALUES (333, 'coverh1', '2029-01-01');
                INSERT INTO adminPasswords (adminId, adminPassword, eventTime) VALUES (333, 'coverh2', '2029-02-01');
                INSERT INTO adminPasswords (adminId, adminPassword, eventTime) VALUES (333, 'coverh3', '2029-03-01')");
            // The seeded history keeps three hashes for id 333, stored with a 'cover' prefix and
            // dated from h1 oldest to h3 newest. With a reuse count of 2, only h2 and h3 are
            // refused.
            var logon = new LogonInfo("333");

            // the site keeps the last 2 passwords; 'sam' is an admin, 'mac2' nobody's login
            Assert.Equal(new[] { true, false, false, true, false, true },
                new[] { logon.IsNewPassword("h1"), logon.IsNewPassword("h2"), logon.IsNewPassword("h3"), logon.IsNewPassword("h4"), logon.IsUniqueAdminName("sam"), logon.IsUniqueAdminName("mac2") });

            // Saving a new name and hash writes the login name and the covered hash to
            // contactPassword and adds a history row. userPassword stays as it was.
            logon.AdminName = "carol";
            logon.NewHash = "h4";
            logon.SaveToDb();
            var again = new LogonInfo("333");
            again.SaveToDb();    // unchanged: nothing written
            again.AdminName = "caroline";
            again.NewHash = "h5";
            // History count: three seeded rows plus h4 and h5 make 5, and the unchanged save in
            // between adds none.
            again.SaveToDb();

            Assert.Equal(new[] { "caroline|covermachine1|coverh5" }, Site.Rows("SELECT loginName, userPassword, contactPassword FROM userLogon WHERE agentGuid = 333"));
            Assert.Equal(5, Site.Db.Scalar("SELECT COUNT(*) FROM adminPasswords"));
        }

        [Fact]
        public void ContactIsSavedAndLoggedOnlyWhenChanged()
        {
            Site.Db.Execute("UPDATE users SET contactName = 'Bob', contactEmail = 'bob@example.com', contactPhone = NULL WHERE agentGuid = 111; DELETE FROM configLog");

            // An empty phone matches the stored NULL, so this call changes nothing and logs
            // nothing. The next call sets 555 and writes the single config-log entry.
            new ContactInfo("111").SaveToDb("Bob", "bob@example.com", "");
            new ContactInfo("111").SaveToDb("Bob", "bob@example.com", "555");

            Assert.Equal(new[] { "Bob|bob@example.com|555" }, Site.Rows("SELECT contactName, contactEmail, contactPhone FROM users WHERE agentGuid = 111"));
            Assert.Equal(new[] { "111|User set the profile to Name=Bob, Email=bob@example.com, Phone=555" }, Site.Rows("SELECT CONVERT(varchar(26), agentGuid), description FROM configLog"));
        }

        [Fact]
        public void TempDataInsertsOnceThenUpdates()
        {
            Site.Db.Execute("DELETE FROM tempData");

            // The first call inserts and returns true. The second finds t.1 and updates it to
            // 'ready', returning false.
            bool inserted = TempData.InsertOrUpdateTempData("t.1", "pending", TimeSpan.FromMinutes(5));
            bool insertedAgain = TempData.InsertOrUpdateTempData("t.1", "ready", TimeSpan.FromMinutes(5));
            // 5000 characters are stored cut to 4000, as the length assert shows.
            TempData.InsertTempData("t.2", new string('x', 5000), DateTime.Now.AddMinutes(5));

            Assert.Equal(new object[] { true, false, "ready", 4000, 2 },
                new object[] { inserted, insertedAgain, TempData.GetTempData("t.1").Single(), TempData.GetTempData("t.2").Single().Length, TempData.FindTempData(null, null).Count });
            // Deleting t.1 reports one row, after which its count is 0.
            Assert.Equal(new[] { 1, 0 }, new[] { TempData.DeleteTempData("t.1"), TempData.CountTempData("t.1") });
        }

        [Theory]
        [InlineData("81.2.69.160", "UNITED KINGDOM")]
        [InlineData("10.0.0.1", "NETHERLANDS")]      // not in the table: the VSA's own country
        [InlineData("81.2.69", null)]
        [InlineData("81.2.69.x", null)]
        [InlineData(null, null)]
        public void CountryOfAnAddress(string ipAddress, string country)
        {
            Site.Db.Execute("DELETE FROM dlMaint; INSERT INTO dlMaint (fullN, lowIp, highIp) VALUES ('UNITED KINGDOM', 1359101952, 1359118335)");

            Assert.Equal(country, IpCountryInfo.GetCountryFromIp(ipAddress));
        }

        [Fact]
        public void PasswordRulesComeFromTheSiteParameters()
        {
            // alphaNum is NULL, which the rules read as not required; nonAlphaNum 2 counts as
            // required.
            Site.Db.Execute("UPDATE siteParams SET minPassLength = 8, mixedCase = 1, alphaNum = NULL, nonAlphaNum = 2");
            try
            {
                var rules = new PasswordComplexityRules();
                Assert.Equal(new object[] { 8, true, false, true }, new object[] { rules.MinimumPasswordLength, rules.RequireMixedCase, rules.RequireAlphaNumeric, rules.RequireNonAlphaNumeric });
            }
            finally
            {
                Site.Db.Execute("UPDATE siteParams SET minPassLength = NULL, mixedCase = NULL, nonAlphaNum = NULL");
            }
        }
    }
}
