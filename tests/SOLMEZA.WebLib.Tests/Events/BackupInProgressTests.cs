/*
 * Tests the handler loaded for InProgress events. The first event for an agent and process
 * instance inserts a solmezaProgress row and later events update that row in place.
 * secondsRemaining is estimated from processStartTime and the bytes sent and remaining. Events of
 * another type, or without an agent or required fields, are rejected and write nothing.
 */
using System;
using System.Globalization;
using Pridavex.SB.VSAInterop.EventReceiver;
using SOLMEZA.WebLib.EventHandlers;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Events
{
    [Collection("Agent events")]
    public class BackupInProgressTests : ResetTests<AgentEvents>
    {
        private const string Job = "processInstance=6f9619ff-8b86-d011-b42d-00c04fc964ff";
        public BackupInProgressTests(AgentEvents vsa) : base(vsa) { }

        private string[] Progress()
        {
            // The last column is the time in seconds between the row's startTime and lastUpdated.
            return m_site.Rows(@"SELECT CONVERT(varchar(26), agentGuid), currentDataTransferredBytes, percentComplete, numberOfFiles, numberOfFilesTransferred,
                currentFilePath, bytesRemaining, filesRemaining, totalDataBytes, processInstance, DATEDIFF(SECOND, startTime, lastUpdated) FROM solmezaProgress");
        }

        [Fact]
        public void TheFirstUpdateOfAJobStartsItsProgressRowAndLaterOnesUpdateIt()
        {
            IEventHandler handler = AgentEvents.Handler(AgentEvents.InProgress);
            handler.HandleEvent(AgentEvents.Make(AgentEvents.InProgress, "1201", "totalDataSentBytes=1000", "percentComplete=25", "numberOfFiles=40",
                "numberOfFilesTransferred=10", @"currentFilePath=C:\data\a.txt", "bytesRemaining=3000", "filesRemaining=30", "totalDataBytes=4000", Job));
            // The first event fills every column, and the row's lastUpdated is one second after
            // its startTime.
            Assert.Equal(new[] { @"1201|1000|25|40|10|C:\data\a.txt|3000|30|4000|6f9619ff-8b86-d011-b42d-00c04fc964ff|1" }, Progress());

            // This event leaves out the counts, and the row's counts become 0 rather than keeping
            // the earlier values.
            handler.HandleEvent(AgentEvents.Make(AgentEvents.InProgress, "1201", "totalDataSentBytes=3000", "percentComplete=75", @"currentFilePath=C:\data\b.txt", Job));
            string[] rows = Progress();
            Assert.Single(rows);
            // Only the start of the row is compared, because the last column depends on how long
            // the test took.
            Assert.StartsWith(@"1201|3000|75|0|0|C:\data\b.txt|0|0|0|6f9619ff-8b86-d011-b42d-00c04fc964ff|", rows[0]);
        }

        /// <summary>The time left is estimated from the agent's start time and the bytes sent so far; without a start time that
        /// can be read, there is no estimate (0), not one from year 1.</summary>
        [Theory]
        [InlineData(1000, 2990, 3010)]
        [InlineData(null, 0, 0)]
        [InlineData("not a date", 0, 0)]
        public void TheSecondsRemainingAreEstimatedFromTheProcessStartTime(object startedSecondsAgo, long least, long most)
        {
            // An int becomes a round-trip ("o") UTC time that many seconds ago; null and the
            // unparsable text are passed as they are.
            string start = startedSecondsAgo is int ? DateTime.UtcNow.AddSeconds(-(int)startedSecondsAgo).ToString("o", CultureInfo.InvariantCulture) : (string)startedSecondsAgo;
            // With no start time, Job is passed a second time in place of processStartTime, so the
            // event has no start time at all.
            AgentEvents.Handler(AgentEvents.InProgress).HandleEvent(AgentEvents.Make(AgentEvents.InProgress, "1201",
                "totalDataSentBytes=1000", "percentComplete=25", "bytesRemaining=3000", "totalDataBytes=4000", Job, start == null ? Job : "processStartTime=" + start));

            long seconds = Convert.ToInt64(m_site.Rows("SELECT secondsRemaining FROM solmezaProgress")[0]);
            // Example: started 1000 s ago with 1000 bytes sent gives 1 byte/s, so 3000 bytes
            // remaining gives about 3000 s; the range allows some timing slack.
            Assert.InRange(seconds, least, most);
        }

        /// <summary>A start time in UTC is read as such also where the server's own zone is not UTC.</summary>
        [Fact]
        public void TheSecondsRemainingAreEstimatedFromAUtcStartTimeOnAServerInAnotherZone()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // The cache is cleared so the changed TZ takes effect for local-time conversions, and
            // it is cleared again after TZ is restored so later tests see the original zone.
            TimeZoneInfo.ClearCachedData();
            try
            {
                AgentEvents.Handler(AgentEvents.InProgress).HandleEvent(AgentEvents.Make(AgentEvents.InProgress, "1201", "totalDataSentBytes=1000", "percentComplete=25",
                    "bytesRemaining=3000", "totalDataBytes=4000", Job, "processStartTime=" + DateTime.UtcNow.AddSeconds(-1000).ToString("o", CultureInfo.InvariantCulture)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            // The same 1000 s / 3000 bytes case as above, so about 3000 s whatever the local zone.
            Assert.InRange(Convert.ToInt64(m_site.Rows("SELECT secondsRemaining FROM solmezaProgress")[0]), 2990, 3010);
        }

        [Fact]
        public void UpdatesWithoutAProcessInstanceKeepOneRowWithTheEmptyGuid()
        {
            IEventHandler handler = AgentEvents.Handler(AgentEvents.InProgress);
            // Both events lack a process instance, so they share one row keyed by the empty GUID,
            // and the second sets percentComplete to 2.
            handler.HandleEvent(AgentEvents.Make(AgentEvents.InProgress, "1201", "totalDataSentBytes=10", "percentComplete=1"));
            handler.HandleEvent(AgentEvents.Make(AgentEvents.InProgress, "1201", "totalDataSentBytes=20", "percentComplete=2"));

            Assert.Equal(new[] { "1201|2|00000000-0000-0000-0000-000000000000" },
                m_site.Rows("SELECT CONVERT(varchar(26), agentGuid), percentComplete, processInstance FROM solmezaProgress"));
        }

        [Theory]
        [InlineData(AgentEvents.Finished, "1201", "totalDataSentBytes=1", "Unknown Event Type")]
        [InlineData(AgentEvents.InProgress, "", "totalDataSentBytes=1", "No AgentGuid specified")]
        [InlineData(AgentEvents.InProgress, "1201", "percentComplete=1", "totalDataSentBytes not specified")]
        [InlineData(AgentEvents.InProgress, "1201", "totalDataSentBytes=1", "percentComplete not specified")]
        public void AnEventWithoutItsRequiredFieldsIsRejected(string eventType, string agentGuid, string property, string message)
        {
            var error = Assert.Throws<BackupInProgressHandleEventError>(() =>
                AgentEvents.Handler(AgentEvents.InProgress).HandleEvent(AgentEvents.Make(eventType, agentGuid, property)));
            Assert.Equal(message, error.Message);
            Assert.Empty(m_site.Rows("SELECT agentGuid FROM solmezaProgress"));
        }
    }
}
