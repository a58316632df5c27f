using System;
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Scheduler;
using Xunit;
using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;

namespace SOLMEZA.WebLib.Tests.Scheduler
{
    [CollectionDefinition("Hermes stand-in")]
    public class HermesStandInCollection : ICollectionFixture<HermesStandIn>
    {
    }

    /// <summary>
    /// Admin mary (id 10, session 20000001) has agents 111 and 222 checked in machChecks, admin sam (11, 20000002) agent 333.
    /// </summary>
    [Collection("Hermes stand-in")]
    public class SchedulerFactoryTests : RequestTests
    {
        /// <summary>
        /// Session ids of the two seeded admins. Signing in with one of them decides whose
        /// machChecks agents AssignToAgentsInMachChecks and the cancel helpers act on.
        /// </summary>
        private const string Mary = "20000001";
        private const string Sam = "20000002";
        private const string BackupData = "AgentGuid=#GETVARGUID#;StartType=Manual;Action=Backup;AdminId=10;SessionId=20000001";
        private readonly HermesStandIn m_hermes;

        /// <summary>
        /// xUnit injects the shared fixture. The SQL below runs again before each test, so rows
        /// saved by an earlier test can't leak into the next one's assertions.
        /// </summary>
        public SchedulerFactoryTests(HermesStandIn hermes) : base(hermes.Db)
        {
            m_hermes = hermes;
            WebRequests.UseTestFolderAsApp();
            hermes.Db.Execute(@"
                DELETE FROM administrators; DELETE FROM adminIdTab; DELETE FROM appSession; DELETE FROM machChecks; DELETE FROM scriptIdTab;
                DELETE FROM scriptAssignment; DELETE FROM scriptPromptVars; DELETE FROM orgCalendarSchedule; DELETE FROM Hermes.Event; DELETE FROM solmezaJobQueue;
                " + WebRequests.MaryAndSam(true) + @"
                INSERT INTO machChecks (sessionAdminId, agentGuid) VALUES (10, 111);
                INSERT INTO machChecks (sessionAdminId, agentGuid) VALUES (10, 222);
                INSERT INTO machChecks (sessionAdminId, agentGuid) VALUES (11, 333);
                INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (1158, 'Enable CDP');");
        }

        private static void SignIn(string session) => WebRequests.SignIn(session);

        private string[] Rows(string sql) => m_hermes.Db.Rows(sql);

        /// <summary>
        /// Only Description varies between calls. The tests later select and cancel events by that
        /// text, which is stored as rowDesc.
        /// </summary>
        private static EndpointSchedulerData Backup(string description)
        {
            return new EndpointSchedulerData { Endpoint = "OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupTask", Description = description, Data = BackupData };
        }

        /// <summary>
        /// With IsRunBySystem set, actionAdmin is recorded as *System* instead of the admin's name.
        /// Either way exactly one assignment with runCount 1 is written.
        /// </summary>
        [Theory]
        [InlineData(false, "mary")]
        [InlineData(true, "*System*")]
        public void RunNowScriptIsAScriptAssignmentWithItsVariables(bool runBySystem, string actionAdmin)
        {
            IScheduledEvent sched = SchedulerFactory.Instance.CreateRunNowScript(1150);
            sched.AssignToAgent("41000000000000000000000022");
            sched.Admin = AdminInfo.GetLoggedInAdminInfo(20000001L);
            sched.SessionId = 20000001;
            sched.IsRunBySystem = runBySystem;
            sched.Variables = new List<Variable> { new Variable { Name = "billingSessionKey", Value = "key1" }, new Variable { Name = "processInstance", Value = "p1" } };
            sched.SaveSchedule();

            Assert.Equal(new[] { "1150|41000000000000000000000022|" + actionAdmin + "|1" },
                Rows("SELECT scriptId, CONVERT(varchar(26), agentGuid), actionAdmin, runCount FROM scriptAssignment"));
            // due now, not left a day ahead as while its variables were being written
            Assert.InRange(Convert.ToDateTime(m_hermes.Db.Scalar("SELECT execScriptTime FROM scriptAssignment")), DateTime.Now.AddMinutes(-1), DateTime.Now);
            // The join on scriptAssignmentId shows that both variables belong to this assignment
            // rather than being stored on their own.
            Assert.Equal(new[] { "billingSessionKey|key1", "processInstance|p1" },
                Rows("SELECT v.varName, v.varValue FROM scriptPromptVars v JOIN scriptAssignment a ON a.id = v.scriptAssignmentId ORDER BY v.varName"));
        }

        [Fact]
        public void CancelledEndpointsAreThoseOfTheSignedInAdminsMachChecks()
        {
            // Each admin saves its own recurring backup for its machChecks agents: 111 and 222 for
            // Mary, 333 for Sam. Hermes.Event therefore holds three recurring rows.
            foreach (string session in new[] { Mary, Sam })
            {
                SignIn(session);
                IScheduledEvent evt = SchedulerFactory.Instance.CreateRecurringEndpoint(Backup("Recurring Online Backup"),
                    "{\"recurrenceType\":\"DAILY\",\"recurringDaysInterval\":\"2\",\"startDate\":\"2030-01-02\",\"startTime\":\"10:30\"}");
                evt.AssignToAgentsInMachChecks();
                evt.SaveSchedule();
            }
            SignIn(Mary);
            // A run-now event on agent 111 with a different description checks that cancelling by
            // description spares other events on the same agent.
            IScheduledEvent manual = SchedulerFactory.Instance.CreateRunNowEndpoint(Backup("Manual Online Backup"));
            manual.AssignToAgent("111");
            manual.SaveSchedule();

            // DAILY every 2 days becomes intervalSeconds 172800 (2 × 86400), and nextRunTime is
            // the given start date and time. Every Hermes row joins to its orgCalendarSchedule
            // row.
            Assert.Equal(new[] { "111|Recurring Online Backup|2030-01-02 10:30:00|172800|DAILY|2", "222|Recurring Online Backup|2030-01-02 10:30:00|172800|DAILY|2",
                "333|Recurring Online Backup|2030-01-02 10:30:00|172800|DAILY|2" },
                Rows(@"SELECT CONVERT(varchar(26), e.agentGuid), e.rowDesc, CONVERT(varchar(19), e.nextRunTime, 120), e.intervalSeconds, o.recurrenceType, o.recurringDaysInterval
                    FROM Hermes.Event e JOIN orgCalendarSchedule o ON o.id = e.orgCalendarScheduleId WHERE e.rowDesc = 'Recurring Online Backup' ORDER BY e.agentGuid"));

            // Mary was the last to sign in, so only 111 and 222 lose their recurring event. Agent
            // 333 is in Sam's machChecks and keeps its event.
            HermesScheduler.CancelHermesEndpointForAgentsInMachChecksTable("Recurring Online Backup");

            // The same expectation for both tables shows that calendar rows and Hermes rows are
            // removed together.
            string[] left = { "111|Manual Online Backup", "333|Recurring Online Backup" };
            Assert.Equal(left, Rows("SELECT CONVERT(varchar(26), agentGuid), rowDesc FROM orgCalendarSchedule ORDER BY agentGuid"));
            Assert.Equal(left, Rows("SELECT CONVERT(varchar(26), agentGuid), rowDesc FROM Hermes.Event ORDER BY agentGuid"));
        }

        [Fact]
        public void RecurringScriptKeepsItsVariablesInHermesAndIsCancelledWithItsRunNowAssignments()
        {
            SignIn(Mary);
            // HOURLY every 0.5 hours becomes intervalSeconds 1800 (0.5 × 3600).
            IScheduledEvent sched = SchedulerFactory.Instance.CreateRecurringScript(1158L, "{\"recurrenceType\":\"HOURLY\",\"recurringHoursInterval\":\"0.5\"}");
            sched.AssignToAgentsInMachChecks();
            sched.Variables = new List<Variable> { new Variable { Name = "mode", Value = "on" } };
            sched.SaveSchedule();
            IScheduledEvent runNow = SchedulerFactory.Instance.CreateRunNowScript(1158L);
            runNow.AssignToAgentsInMachChecks();
            runNow.SaveSchedule();
            // This assignment is inserted directly for agent 333, which is outside Mary's
            // machChecks. It shows that the cancel leaves other admins' agents alone.
            m_hermes.Db.Execute("INSERT INTO scriptAssignment (scriptId, agentGuid) VALUES (1158, 333)");

            // A recurring script keeps its variables inside the Hermes event's data as
            // ~~name||value, and rowDesc is the script name from scriptIdTab. The run-now script
            // adds no Hermes rows.
            Assert.Equal(new[] { "111|1158|Enable CDP|1800|<AgentProc><scriptPromptVars>~~mode||on</scriptPromptVars></AgentProc>",
                "222|1158|Enable CDP|1800|<AgentProc><scriptPromptVars>~~mode||on</scriptPromptVars></AgentProc>" },
                Rows("SELECT CONVERT(varchar(26), agentGuid), scriptId, rowDesc, intervalSeconds, data FROM Hermes.Event ORDER BY agentGuid"));

            // A single cancel removes the recurring Hermes events, their calendar rows and the
            // run-now assignments of 111 and 222.
            HermesScheduler.CancelScriptForAgentsInMachChecksTable(1158L);

            Assert.Empty(Rows("SELECT id FROM Hermes.Event UNION ALL SELECT id FROM orgCalendarSchedule"));
            Assert.Equal(new[] { "333" }, Rows("SELECT CONVERT(varchar(26), agentGuid) FROM scriptAssignment"));
        }

        [Fact]
        public void HermesErrorFailsTheSave()
        {
            // The startDate "soon" can't be read as a date. SaveSchedule must throw
            // ClassicScheduler.Failed and leave no Hermes.Event row behind.
            IScheduledEvent evt = SchedulerFactory.Instance.CreateRecurringEndpoint(Backup("Recurring Online Backup"), "{\"recurrenceType\":\"DAILY\",\"startDate\":\"soon\"}");
            evt.AssignToAgent("111");
            evt.Admin = AdminInfo.GetLoggedInAdminInfo(20000001L);

            var failure = Assert.Throws<ClassicScheduler.Failed>(() => evt.SaveSchedule());
            Assert.Contains("DateTime", failure.Message);
            Assert.Empty(Rows("SELECT id FROM Hermes.Event"));
        }

        [Fact]
        public void RunNowScriptForTheMachChecksAgentsGivesEachAssignmentItsVariables()
        {
            // Each machChecks agent gets its own assignment with its own copy of the variable. The
            // count check below rules out extra assignments that have no variables.
            IScheduledEvent sched = SchedulerFactory.Instance.CreateRunNowScript(1158L);
            sched.AssignToAgentsInMachChecks();
            sched.Admin = AdminInfo.GetLoggedInAdminInfo(20000001L);
            sched.SessionId = 20000001;
            sched.Variables = new List<Variable> { new Variable { Name = "mode", Value = "on" } };
            sched.SaveSchedule();

            Assert.Equal(new[] { "111|1158|mary|mode|on", "222|1158|mary|mode|on" },
                Rows("SELECT CONVERT(varchar(26), a.agentGuid), a.scriptId, a.actionAdmin, v.varName, v.varValue FROM scriptAssignment a JOIN scriptPromptVars v ON v.scriptAssignmentId = a.id ORDER BY a.agentGuid"));
            Assert.Equal(2L, Convert.ToInt64(m_hermes.Db.Scalar("SELECT COUNT(*) FROM scriptAssignment")));
        }
    }
}
