/*
 * Tests the handler for the continuous data protection update event. Each test builds an event for
 * an agent and source version through the shared AgentEvents fixture and runs the handler
 * registered for that event type. It then reads scriptAssignment and solmezaProgress to see which
 * scripts were queued and which backups were recorded. A test may place a copy of a DLL at the
 * server's service path, and Dispose deletes it after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Pridavex.SB.VSAInterop.EventReceiver;
using SOLMEZA.WebLib.EventHandlers;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Events
{
    [Collection("Agent events")]
    public class ContinuousDataProtectionUpdateTests : ResetTests<AgentEvents>, IDisposable
    {
        /// <summary>
        /// The handler compares the file version of the file at this path with the event's
        /// SourceVersion, so only tests that copy a DLL here have a server version to compare
        /// against.
        /// </summary>
        private readonly string m_service = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManagedFiles", "VSAHiddenFiles", "SOLMEZA", "ContinuousDataProtectionService.dll");

        public ContinuousDataProtectionUpdateTests(AgentEvents vsa) : base(vsa) { }

        public void Dispose()
        {
            // xUnit builds a new instance for each test and disposes it afterwards, so the copied
            // DLL never carries over into the next test.
            File.Delete(m_service);
        }

        private static void Update(string agentGuid, string sourceVersion)
        {
            Event update = AgentEvents.Make(AgentEvents.CdpUpdate, agentGuid);
            update.SourceVersion = sourceVersion;
            // The handler runs synchronously, so a Failed exception it throws reaches the test's
            // Assert.Throws directly.
            AgentEvents.Handler(AgentEvents.CdpUpdate).HandleEvent(update);
        }

        private string[] Scripts()
        {
            // The agent guid is converted to text so each row reads as "agent|scriptId". Ordering
            // by id keeps assignments in the order they were queued.
            return m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), scriptId FROM scriptAssignment ORDER BY id");
        }

        [Fact]
        public void AnAgentWithContinuousBackupOffIsToldToUninstallIt()
        {
            // Agent 1201 has no progress row and no server DLL is present; the expected result is
            // that only script 1159 is queued.
            Update("1201", "1.0.0.0");

            Assert.Equal(new[] { "1201|1159" }, Scripts());
        }

        /// <summary>The server's ContinuousDataProtectionService.dll is the one the agent should run: another version gets the hotfix
        /// script. A backup already running is left alone.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnAgentRunningAnotherVersionOfTheServiceGetsTheHotfix(bool sameVersion)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_service));
            // Any assembly with a real file version will do here; the Json.NET DLL is copied so
            // that FileVersionInfo has a version to read.
            File.Copy(typeof(Newtonsoft.Json.JsonConvert).Assembly.Location, m_service);
            // A scheduled backup already in progress for agent 1202 means the handler has no need
            // to start another one.
            m_site.Hermes.Db.Execute("INSERT INTO solmezaProgress (agentGuid, jobType, startType, startTime, lastUpdated) VALUES (1202, 'Backup', 'Scheduled', GETUTCDATE(), GETUTCDATE())");

            // When sameVersion is true, the event carries the copied file's exact version, so no
            // hotfix script is expected.
            Update("1202", sameVersion ? FileVersionInfo.GetVersionInfo(m_service).FileVersion : "1.0.0.0");

            Assert.Equal(sameVersion ? new string[0] : new[] { "1202|1161" }, Scripts());
            // Exactly one progress row shows that the running backup was neither removed nor
            // duplicated.
            Assert.Single(m_site.Rows("SELECT agentGuid FROM solmezaProgress"));
        }

        /// <summary>With no backup running, one is started for the assigned profile; the agent's billing key comes from the licence
        /// server, which gives none here, so the backup script is not sent.</summary>
        [Fact]
        public void AnAgentWithNoBackupRunningStartsOneWhoseScriptNeedsABillingKey()
        {
            // With no progress row and no server DLL, the handler starts a backup and then fails;
            // the inner exception carries the licence-server reason.
            var failed = Assert.Throws<ContinuousDataProtectionUpdate.Failed>(() => Update("1202", "1.0.0.0"));

            Assert.Contains("licence server", failed.InnerException.Message);
            // The progress row written before the failure stays in the table, with the profile
            // guid assigned to agent 1202.
            Assert.Equal(new[] { "1202|Backup|Scheduled|00000000-0000-0000-0000-000000000001" },
                m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), jobType, startType, profileGuid FROM solmezaProgress"));
            Assert.Empty(Scripts());
        }

        [Theory]
        [InlineData("", "1.0.0.0", "No AgentGuid specified")]
        [InlineData("1201", "", "No SourceVersion specified")]
        public void AnEventWithoutItsRequiredFieldsIsRejected(string agentGuid, string sourceVersion, string message)
        {
            // An empty agent guid or an empty source version each fails with its own exact
            // message, before any script is queued.
            Assert.Equal(message, Assert.Throws<ContinuousDataProtectionUpdate.Failed>(() => Update(agentGuid, sourceVersion)).Message);
            Assert.Empty(Scripts());
        }
    }
}
