/*
 * Checks the agent facts read from the interop site's database: the remote control and suspension
 * flags, the online state, check-in and agent IP address lookups with the exceptions they throw,
 * the status icon markup for each agent state, and OS classification. The tests share the interop
 * site collection, so any rows a test changes are put back or replaced before use.
 */
using Pridavex.SB.VSAInterop.Agent;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    [Collection("Interop VSA site")]
    public class AgentFactsTests : InteropTests
    {
        public AgentFactsTests(InteropSite site) : base(site) { }

        [Theory]
        [InlineData("111", true, false, AgentUsageStatus.Online, true)]
        [InlineData("222", false, true, AgentUsageStatus.Offline, false)]
        [InlineData("333", false, false, AgentUsageStatus.Offline, false)]    // never checked in
        [InlineData("123456789", true, false, AgentUsageStatus.Online, true)]  // the KServer itself
        public void RemoteControlSuspensionAndOnlineState(string agentGuid, bool remoteControl, bool suspended, AgentUsageStatus status, bool connected)
        {
            // AgentData supplies the flags and AgentOnline supplies the usage status and
            // connection state, each looked up by agent guid.
            var data = new AgentData(agentGuid);
            var online = new AgentOnline(agentGuid);

            Assert.Equal(new object[] { remoteControl, suspended, status, connected },
                new object[] { data.RemoteControlEnabled, data.AgentSuspended, online.UsageStatus, online.Connected });
        }

        [Fact]
        public void AddressLookupsFailForAnUnknownOrInvalidAddress()
        {
            // Agent 999's row is deleted before the insert so a rerun does not duplicate it. Its
            // stored address is not a valid IP.
            Site.Db.Execute("DELETE FROM userIpInfo WHERE agentGuid = 999; INSERT INTO userIpInfo (agentGuid, ipAddress) VALUES (999, '10.0.0.x')");

            // Agent 111 has seeded check-in addresses, so the secondary one is returned.
            Assert.Equal("127.0.0.2", new AgentCheckinIPAddress("111").SecondaryKServerCheckInIPAddress);
            // For agent 999 the check-in lookup throws. The agent IP lookup throws
            // GetAgentIPAddressFailed, wrapping InvalidAgentIPAddress.
            Assert.Throws<LookupKServerCheckinIPAddressesFailed>(() => new AgentCheckinIPAddress("999"));
            Assert.Equal("10.0.0.11", new AgentIPAddress("111").IPAddress);
            Assert.IsType<InvalidAgentIPAddress>(Assert.Throws<GetAgentIPAddressFailed>(() => new AgentIPAddress("999")).InnerException);
        }

        [Theory]
        [InlineData(0, "bob", "stop_offline.gif", "Agent is offline since unknown")]
        [InlineData(1, "", "go.gif", "Agent is online")]
        [InlineData(1, "bob", "go_login.gif", "bob - currently logged in and active")]
        [InlineData(2, "bob", "go_login_idle.gif", "bob - currently logged in but inactive since unknown")]
        [InlineData(198, "", "SymbolStop2.png", "Agent is suspended")]
        [InlineData(null, "", "stop_checkin.gif", "Agent has never checked in")]
        public void StatusIconShowsTheAgentsState(int? state, string login, string icon, string title)
        {
            // A null state is written as SQL NULL. The login name only changes the icon when the
            // agent is online: with state 0 and login bob the icon is still the offline one.
            Site.Db.Execute(string.Format("DELETE FROM agentState WHERE agentGuid = 333; INSERT INTO agentState (agentGuid, online) VALUES (333, {0}); UPDATE userIpInfo SET loginName = '{1}' WHERE agentGuid = 333",
                state == null ? "NULL" : state.ToString(), login));
            try
            {
                // The icon is built inside a Visit with session 20000002, the admin whose scope
                // the agent is checked against.
                new Visit("x.aspx", "", "20000002").Run(() =>
                    Assert.Equal("<a href='#333' onclick='return singleMach(event, \"333\");'><img border='0' hspace='2' src='/vsaPres/App_Themes/0/images/SIZE16/General/"
                        + icon + "' title='" + title + "' /></a>&nbsp;", AgentStatusIcon.BuildIcon("333")));
            }
            finally
            {
                // Agent 333's state and login name are restored even if the assertion fails,
                // because other tests on the shared site read them.
                Site.Db.Execute("DELETE FROM agentState WHERE agentGuid = 333; UPDATE userIpInfo SET loginName = NULL WHERE agentGuid = 333");
            }
        }

        [Fact]
        public void NoIconForAnAgentOutsideTheAdminsScope()
        {
            // Agent 222 is outside that admin's scope, so no markup is produced at all.
            new Visit("x.aspx", "", "20000002").Run(() => Assert.Equal("", AgentStatusIcon.BuildIcon("222")));
        }

        [Fact]
        public void NT4AgentIsWindowsNT4AndNotANonWindowsAgent()
        {
            // The "NT4" type gives WindowsNT4. A Linux agent gets a different WindowsVersion
            // value.
            AgentOsInfo nt4 = AgentOsInfo.BuildFromInfoAndType("Windows NT 4.0", "NT4");
            AgentOsInfo linux = AgentOsInfo.BuildFromInfoAndType("Linux", "LINUX");

            Assert.Equal(WindowsVersion.WindowsNT4, nt4.WindowsVersion);
            Assert.NotEqual(linux.WindowsVersion, nt4.WindowsVersion);
        }
    }
}
