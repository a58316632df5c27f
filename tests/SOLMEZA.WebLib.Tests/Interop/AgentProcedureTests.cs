/*
 * Builds agent procedures through the scripting API, saves and schedules them, then checks the
 * rows written to scriptIdTab, scriptIf, scriptThenElse, scriptDoneAction and scriptAssignment.
 * Other tests cover opposite conditions, script lookups by name and id, the KLC start script,
 * parsing on the done page, and the stored form of a fractional delay. The last test checks prompt
 * gathering across scripts that run each other in a cycle, on a thread with a small stack.
 */
using System;
using System.Linq;
using System.Threading;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using Pridavex.SB.VSAInterop.AgentProcedure.IfCondition;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Xunit;
using Comparator = Pridavex.SB.VSAInterop.AgentProcedure.ScriptIfCondition.ComparatorType;

namespace SOLMEZA.WebLib.Tests.Interop
{
    [Collection("Interop VSA site")]
    public class AgentProcedureTests : InteropTests
    {
        /// <summary>
        /// A bare Script subclass, so that tests can build procedures from just a name.
        /// </summary>
        private class Procedure : Script
        {
            public Procedure(string name) : base(name) { }
        }

        public AgentProcedureTests(InteropSite site) : base(site) { }

        /// <summary>An ExecuteScript step as it is stored (Param2) and loaded again.</summary>
        private class StoredExecuteScript : ExecuteScript
        {
            /// <summary>
            /// A fixed script id and hour unit, so that only the delay differs between the saved
            /// and loaded instances.
            /// </summary>
            public StoredExecuteScript(float delay) : base(4711, delay, DelayUnitEnum.Hours) { }
            /// <summary>
            /// Exposes Param2, the stored form of the step, so it can be copied into another
            /// instance.
            /// </summary>
            public string Stored { get { return Param2; } set { Param2 = value; } }
        }

        private string[] Steps(long scriptId)
        {
            // Ordering by teType and then stepNumber lists the then-steps (0) before the
            // else-steps (1), each in step order.
            return Site.Rows("SELECT teType, stepNumber, teFunc, teFuncParam1, teFuncParam2, teFuncParam3, teOsType, contOnFail FROM scriptThenElse WHERE scriptId = " + scriptId + " ORDER BY teType, stepNumber");
        }

        [Fact]
        public void ProcedureIsSavedWithItsConditionStepsAndDoneActionThenScheduled()
        {
            var followUp = new Procedure("follow-up");
            // Steps added after If go to the then branch. Else switches the Add calls that follow
            // to the else branch.
            Script procedure = new Procedure("collect logs").If(new IfVariable("logPath", Comparator.Exists, ""))
                .Add(new DefineConstant("logPath", @"c:\logs"))
                .Add(new ExecuteFile(@"#logPath#\collect.exe", "-a", RunAs.User, Continue.WithoutWaiting), true)
                .Else().Add(new ScheduleScript(followUp, 15)).Add(new ExecuteScript(4711, 2, ExecuteScript.DelayUnitEnum.Hours))
                .RegisterScriptDoneAction(Callback.OnFailure, "http://localhost/done.aspx");

            // Scheduling saves the procedure and returns the id of the new scriptAssignment row.
            long assignment = procedure.ScheduleOn("111", new DateTime(2030, 1, 2, 3, 4, 5), "sam");

            Assert.Equal(new[] { "collect logs" }, Site.Rows("SELECT scriptName FROM scriptIdTab WHERE scriptId = " + procedure.Id));
            // The scriptDescription text is generated from the condition.
            Assert.Equal(new[] { "8|logPath|1|Variable 'logPath' Exists" }, Site.Rows("SELECT ifFunction, ifFuncParam1, ifTest, scriptDescription FROM scriptIf WHERE scriptId = " + procedure.Id));
            Assert.Equal(new[] {
                @"0|1|26|2|c:\logs|logPath|0|0",
                @"0|2|7|#logPath#\collect.exe|-a|0|0|1",          // as user (0), without waiting (0)
                "1|1|29|" + followUp.Id + "|15||0|0",              // schedule the follow-up in 15 minutes
                "1|2|1|4711|2|2|0|0" },                            // run script 4711 after 2 hours
                Steps(procedure.Id));
            // Callback.OnFailure is stored as execCondition 2, together with the page to call.
            Assert.Equal(new[] { "2|http://localhost/done.aspx" }, Site.Rows("SELECT execCondition, localWebPage FROM scriptDoneAction WHERE scriptId = " + procedure.Id));
            Assert.Equal(new[] { procedure.Id + "|111|2030-01-02 03:04:05|sam" },
                Site.Rows("SELECT scriptId, CONVERT(varchar(26), agentGuid), CONVERT(varchar(19), execScriptTime, 120), actionAdmin FROM scriptAssignment WHERE id = " + assignment));
        }

        [Theory]
        [InlineData(Comparator.Exists, Comparator.Absent)]
        [InlineData(Comparator.Equals, Comparator.NotEquals)]
        [InlineData(Comparator.GreaterThan, Comparator.LessThanOrEqualTo)]
        [InlineData(Comparator.LessThan, Comparator.GreaterThanOrEqualTo)]
        [InlineData(Comparator.Contains, Comparator.NotContains)]
        public void OppositeConditionLeavesTheScriptsCondition(Comparator comparator, Comparator opposite)
        {
            var variable = new IfVariable("count", comparator, "3");
            var registry = new IfRegistryValue { RegistryKey = @"HKLM\Software\X", Comparator = comparator, CompareToValue = "3" };
            Script byVariable = new Procedure("a").If(variable), byRegistry = new Procedure("b").If(registry);

            // OppositeIfCondition returns a condition with the inverted comparator. For a given If
            // call, the script keeps the exact instance passed to it.
            Assert.Equal(opposite, ((IfVariable)variable.OppositeIfCondition).Comparator);
            Assert.Equal(opposite, ((IfRegistryValue)registry.OppositeIfCondition).Comparator);
            Assert.Same(variable, byVariable.IfCondition);
            Assert.Same(registry, byRegistry.IfCondition);
        }

        [Fact]
        public void ScriptIdByNameIsTheLowestOrNull()
        {
            // Two scripts share a name. Id 900 is inserted after 901 but is still the one
            // returned.
            Site.Db.Execute("INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (901, 'twice'); INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (900, 'twice')");

            Assert.Equal(900L, Script.GetScriptIdFromName("twice"));
            Assert.Null(Script.GetScriptIdFromName("no such script"));
            // A missing name gives null, while a missing id gives an empty string.
            Assert.Equal("", Script.GetScriptNameFromId(899));
        }

        [Fact]
        public void StartKLCNeedsEveryInputAndRunsMacServicesAsProcs()
        {
            LiveConnectSite.Started();
            var incomplete = new StartKLCScript { AgentGuid = "222", IPAddress = "localhost", SessionId = "123456789", PortRange = "5721-5731", AgentOperatingSystem = OperatingSystemType.MacOSX };
            // Without SessionKey, CreateScript throws ArgumentException.
            Assert.Throws<ArgumentException>(() => incomplete.CreateScript());

            var mac = new StartKLCScript { AgentGuid = "222", IPAddress = "localhost", SessionId = "123456789", SessionKey = "k", PortRange = "5721-5731", AgentOperatingSystem = OperatingSystemType.MacOSX };
            mac.CreateScript();

            // The script name includes the agent's machine and group name and the session id.
            Assert.Equal(new[] { "Start KLC on mac2.groupB - 123456789" }, Site.Rows("SELECT scriptName FROM scriptIdTab WHERE scriptId = " + mac.Id));
            // The Mac steps follow the expected rows: the agent install directory, then the host
            // under VSAHiddenFiles, then a run with -s address, -p ports, -k key and -i session
            // id.
            Assert.Equal(new[] { "0|1|26|3||agentInstallDir|0|0", @"0|2|48|DllLiveConnectHost|VSAHiddenFiles\KLC\Mac\DllLiveConnectHost|0|0|0",
                "0|3|50|DllLiveConnectHost|-s localhost -p 5721-5731 -k k -i 123456789|0|0|0" }, Steps(mac.Id));
        }

        [Theory]
        [InlineData("Script Summary: Success THEN", false, ScriptDoneActionHelper.ThenElse.Then)]
        [InlineData("Script Summary: Failed ELSE in step 2", true, ScriptDoneActionHelper.ThenElse.Else)]
        [InlineData(null, false, ScriptDoneActionHelper.ThenElse.Then)]
        public void DonePageReadsTheOutcomeFromTheSummary(string summary, bool failed, ScriptDoneActionHelper.ThenElse branch)
        {
            // With no summary parameter the page reports Then and not failed. The non-numeric
            // scriptId gives 0.
            new Visit("done.aspx", "scriptId=x" + (summary == null ? "" : "&scriptSummary=" + Uri.EscapeDataString(summary)), null).Run(() =>
            {
                var done = new ScriptDoneActionHelper(System.Web.HttpContext.Current.Request);
                Assert.Equal(new object[] { failed, !failed, branch, 0L }, new object[] { done.Failed, done.Succeeded, done.ScriptThenElse, done.ScriptId });
            });
        }

        [Fact]
        public void ExecuteScriptWithAFractionalDelayLoadsAsStored()
        {
            var saved = new StoredExecuteScript(2.5f);
            var loaded = new StoredExecuteScript(0) { Stored = saved.Stored };

            // A delay of 2.5 survives saving to Param2 and loading back, instead of being rounded.
            Assert.Equal(2.5f, loaded.Delay);
        }

        [Fact]
        public void PromptOfScriptsThatRunEachOtherHasEachScriptsVariablesOnce()
        {
            // Script 7001 prompts for logPath and runs 7002. Script 7002 prompts for mode and runs
            // both 7001 and itself, which forms cycles.
            Site.Db.Execute(@"DELETE FROM scriptThenElse WHERE scriptId IN (7001, 7002);
                INSERT INTO scriptThenElse (scriptId, teFunc, teFuncParam1, teFuncParam2, teFuncParam3) VALUES (7001, '26', '16', 'Log path?', 'logPath');
                INSERT INTO scriptThenElse (scriptId, teFunc, teFuncParam1) VALUES (7001, '1', '7002');
                INSERT INTO scriptThenElse (scriptId, teFunc, teFuncParam1, teFuncParam2, teFuncParam3) VALUES (7002, '26', '16', 'Mode?', 'mode');
                INSERT INTO scriptThenElse (scriptId, teFunc, teFuncParam1) VALUES (7002, '1', '7001');
                INSERT INTO scriptThenElse (scriptId, teFunc, teFuncParam1) VALUES (7002, '1', '7002')");
            ScriptPrompt prompt = null;
            System.Exception failure = null;
            // a small stack: an endless recursion ends quickly
            var thread = new Thread(() =>
            {
                // An exception on the worker thread would not reach xUnit, so it is stored and
                // asserted null after the join.
                try { prompt = ScriptPrompt.GetPromptForScript(7001); }
                catch (System.Exception e) { failure = e; }
            }, 512 * 1024);
            thread.Start();

            // The join is limited to 60 seconds, so an endless loop fails the test instead of
            // hanging the run.
            Assert.True(thread.Join(60000), "still running");
            Assert.Null(failure);
            // Each variable appears exactly once, in the order it is first met.
            Assert.Equal(new[] { "logPath|Log path?", "mode|Mode?" }, prompt.Variables.Select(v => v.Name + "|" + v.PromptText));
        }
    }
}
