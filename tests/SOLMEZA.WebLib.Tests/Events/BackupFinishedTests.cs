/*
 * Tests the handler loaded for the Finished event type. Each test inserts a solmezaProgress row
 * for agent 1201 as a running job, then hands the handler a Finished event carrying the required
 * totalDataSentBytes and taskId plus its own properties. It then reads solmezaProgress,
 * solmezaHistory, solmezaError, solmezaJobQueue and the posted alerts. The cases cover matching by
 * process instance, which statuses post which alert, retry scheduling, recording a failure to
 * post, and rejecting events that lack required fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLMEZA.WebLib.EventHandlers;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Events
{
    [Collection("Agent events")]
    public class BackupFinishedTests : ResetTests<AgentEvents>
    {
        /// <summary>
        /// The same process instance that Running uses by default, so an event carrying it matches
        /// the running job.
        /// </summary>
        private const string Job = "processInstance=6f9619ff-8b86-d011-b42d-00c04fc964ff";
        public BackupFinishedTests(AgentEvents vsa) : base(vsa) { }

        /// <summary>A job of agent 1201 in progress, as the job queue starts it.</summary>
        private void Running(string jobType, string startType, string processInstance = "6f9619ff-8b86-d011-b42d-00c04fc964ff")
        {
            // The start time given here reappears in the history row, so the history takes it from
            // the progress row, not from the event.
            m_site.Hermes.Db.Execute(@"INSERT INTO solmezaProgress (agentGuid, jobType, startType, startTime, lastUpdated, processInstance)
                VALUES (1201, '" + jobType + "', '" + startType + "', '2026-12-10 10:00:00', '2026-12-10 10:05:00', '" + processInstance + "')");
        }

        private static void Finish(params string[] properties)
        {
            // Every event carries totalDataSentBytes=4000 (stored as totalDataTransferredBytes)
            // and taskId=7, both checked in the history row.
            AgentEvents.Handler(AgentEvents.Finished).HandleEvent(AgentEvents.Make(AgentEvents.Finished, "1201",
                new[] { "totalDataSentBytes=4000", "taskId=7" }.Concat(properties).ToArray()));
        }

        private string HistoryId()
        {
            // The newest history row's id, which error rows and the alert's solmezaHistoryId
            // parameter refer to.
            return m_site.Rows("SELECT MAX(id) FROM solmezaHistory")[0];
        }

        [Theory]
        [InlineData("Success", "2", "", "1102|solmezaHistoryId={0}|errors=* Unknown Error")]
        [InlineData("Skipped", "0", "", "1103|solmezaHistoryId={0}|errors=* Unknown Error")]
        [InlineData("Failed", "1", "DiskFull|AccessDenied", "1103|solmezaHistoryId={0}|errors=* DiskFull\n * AccessDenied")]
        public void AFinishedBackupMovesFromProgressToHistoryWithItsErrorsAndAnAlert(string status, string exceptionCount, string errors, string alert)
        {
            Running("Backup", "Scheduled");
            // RemoveEmptyEntries turns the empty case into no errors at all, rather than one empty
            // name.
            string[] errorNames = errors.Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Each error becomes an errorName/errorDetails pair, so both names repeat in the
            // property list and the handler must pair them up in order.
            Finish(new[] { "status=" + status, "exceptionCount=" + exceptionCount, "numberOfFiles=40", "numberOfFilesTransferred=40",
                    "totalDataStorageUsedRawBytes=5000", "totalDataStorageUsedActualBytes=4500", "getRequests=3", "putRequests=9", Job }
                .Concat(errorNames.SelectMany(e => new[] { "errorName=" + e, "errorDetails={\"msg\":\"" + e + "\"}" })).ToArray());

            string id = HistoryId();
            // A finished job's progress row is removed once its history row is written.
            Assert.Empty(m_site.Rows("SELECT agentGuid FROM solmezaProgress"));
            Assert.Equal(new[] { "1201|Backup|Scheduled|2026-12-10 10:00:00|" + status + "|4000|5000|4500|40|40|" + exceptionCount + "|7|6f9619ff-8b86-d011-b42d-00c04fc964ff|3|9" },
                m_site.Rows(@"SELECT CONVERT(varchar(26), agentGuid), jobType, startType, CONVERT(varchar(19), startTime, 120), status, totalDataTransferredBytes,
                    totalDataStorageUsedRawBytes, totalDataStorageUsedActualBytes, numberOfFiles, numberOfFilesTransferred, exceptionCount, taskId, processInstance,
                    getRequests, putRequests FROM solmezaHistory"));
            // One solmezaError row per errorName, in the order sent, each tied to the new history
            // id.
            Assert.Equal(errorNames.Select(e => id + "|" + e + "|{\"msg\":\"" + e + "\"}"), m_site.Rows("SELECT solmezaHistoryId, name, details FROM solmezaError"));
            // Exactly one alert, with the history id filled into the expected text.
            Assert.Equal(new[] { string.Format(alert, id) }, m_site.Alerts("1201", 1));
        }

        [Theory]
        [InlineData("Backup", "Cancelled")]
        [InlineData("Restore", "Success")]
        public void OnlyBackupsThatWereNotCancelledPostAnAlert(string jobType, string status)
        {
            Running(jobType, "Manual");
            // A cancelled backup and a successful restore are both written to history, but neither
            // posts an alert.
            Finish("status=" + status, "exceptionCount=0", Job);

            Assert.Equal(new[] { jobType + "|" + status }, m_site.Rows("SELECT jobType, status FROM solmezaHistory"));
            Assert.Empty(m_site.Alerts("1201"));
        }

        [Fact]
        public void AnEventForAJobThatIsNotInProgressChangesNothing()
        {
            // The progress row's process instance differs from the event's, so the event finds no
            // job: the row stays and no history is written.
            Running("Backup", "Scheduled", "11111111-2222-3333-4444-555555555555");
            Finish("status=Success", "exceptionCount=0", Job);

            Assert.Single(m_site.Rows("SELECT agentGuid FROM solmezaProgress"));
            Assert.Empty(m_site.Rows("SELECT id FROM solmezaHistory"));
        }

        /// <summary>Without a process instance the agent's running job is finished, and its history row holds the empty GUID.</summary>
        [Fact]
        public void AnEventWithoutAProcessInstanceFinishesTheAgentsJob()
        {
            Running("Backup", "Scheduled");
            // Without a processInstance property the agent's running job is still matched.
            Finish("status=Success", "exceptionCount=0");

            Assert.Equal(new[] { "Success|00000000-0000-0000-0000-000000000000" }, m_site.Rows("SELECT status, processInstance FROM solmezaHistory"));
        }

        [Fact]
        public void AFinishedJobLeavesTheAgentsOtherJobsInProgress()
        {
            Running("Backup", "Scheduled");
            // The second job has another process instance and stays in progress while the matching
            // backup moves to history.
            Running("Restore", "Manual", "11111111-2222-3333-4444-555555555555");
            Finish("status=Success", "exceptionCount=0", Job);

            Assert.Equal(new[] { "Restore|11111111-2222-3333-4444-555555555555" }, m_site.Rows("SELECT jobType, processInstance FROM solmezaProgress"));
            Assert.Equal(new[] { "Backup|Success" }, m_site.Rows("SELECT jobType, status FROM solmezaHistory"));
        }

        /// <summary>A history record keeps the end time it was given, also when it is saved again.</summary>
        [Fact]
        public void AHistoryRecordKeepsItsEndTime()
        {
            var history = new SolmezaHistory { AgentGuid = "1201", JobType = JobType.Backup, StartType = StartType.Manual, StartTime = new DateTime(2026, 12, 10, 10, 0, 0),
                EndTime = new DateTime(2026, 12, 10, 11, 0, 0), Status = "Success", Errors = new List<SolmezaError>() };
            // Saving twice leaves one row, so the second save updates the first; the end time
            // keeps the given value and timeoutTime comes back empty.
            history.Save();
            history.Save();

            Assert.Equal(new[] { "2026-12-10 11:00:00|" }, m_site.Rows("SELECT CONVERT(varchar(19), endTime, 120), timeoutTime FROM solmezaHistory"));
        }

        [Fact]
        public void AnExpiredBillingKeySchedulesARetryThroughHermes()
        {
            Running("Backup", "Scheduled");
            // A failure with the error BillingKeySessionExpired queues a Backup with start type
            // Retry. WaitForRows polls because the row appears through a later request, and an
            // alert is still posted.
            Finish("status=Failed", "exceptionCount=0", "errorName=BillingKeySessionExpired", "errorDetails={}", Job);

            Assert.Equal(new[] { "1201|Backup|Retry" },
                m_site.WaitForRows("SELECT CONVERT(varchar(26), agentGuid), action, startType FROM solmezaJobQueue", 1));
            Assert.Single(m_site.Alerts("1201", 1));
        }

        /// <summary>A status no alert stands for: the failure to post is kept as a Failed job with the error ProblemPostingAlert.</summary>
        [Fact]
        public void AnAlertThatCannotBePostedIsRecordedAsAFailedJob()
        {
            // Stopped has no alert, so posting fails. The job's own row keeps status Stopped with
            // no error, and a second Failed row carries ProblemPostingAlert with details saying
            // the status is invalid.
            Running("Backup", "Retry");
            Finish("status=Stopped", "exceptionCount=0", Job);

            Assert.Equal(new[] { "Backup|Retry|Stopped|", "Backup|Retry|Failed|ProblemPostingAlert" },
                m_site.Rows("SELECT h.jobType, h.startType, h.status, e.name FROM solmezaHistory h LEFT JOIN solmezaError e ON e.solmezaHistoryId = h.id ORDER BY h.id"));
            Assert.Contains("status is invalid", m_site.Rows("SELECT details FROM solmezaError")[0]);
            Assert.Empty(m_site.Alerts("1201"));
        }

        [Theory]
        [InlineData(AgentEvents.InProgress, "status=Success|exceptionCount=0|taskId=1|totalDataSentBytes=1", "Unknown Event Type")]
        [InlineData(AgentEvents.Finished, "status=Success|exceptionCount=0|taskId=1", "totalDataSentBytes not specified")]
        [InlineData(AgentEvents.Finished, "totalDataSentBytes=1|exceptionCount=0|taskId=1", "status not specified")]
        [InlineData(AgentEvents.Finished, "totalDataSentBytes=1|status=Success|taskId=1", "exceptionCount not specified")]
        [InlineData(AgentEvents.Finished, "totalDataSentBytes=1|status=Success|exceptionCount=0", "taskId not specified")]
        public void AnEventWithoutItsRequiredFieldsIsRejected(string eventType, string properties, string message)
        {
            Running("Backup", "Scheduled");
            var error = Assert.Throws<BackupFinishedHandleEventError>(() =>
                AgentEvents.Handler(AgentEvents.Finished).HandleEvent(AgentEvents.Make(eventType, "1201", properties.Split('|'))));
            Assert.Equal(message, error.Message);
            Assert.Empty(m_site.Rows("SELECT id FROM solmezaHistory"));
        }
    }
}
