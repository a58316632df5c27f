using System.Linq;
using System.Threading;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using Pridavex.SB.VSAInterop.Utilities;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    /// <summary>Agent facts, agent procedures and the reflection helpers, on the VSA site's database.</summary>
    [Collection("Interop VSA site")]
    public class Fix004bTests : InteropTests
    {
        public Fix004bTests(InteropSite site) : base(site) { }

        private class Contact
        {
            public string Name { get; set; }
        }

        /// <summary>An ExecuteScript step as it is stored (Param2) and loaded again.</summary>
        private class StoredExecuteScript : ExecuteScript
        {
            public StoredExecuteScript(float delay) : base(4711, delay, DelayUnitEnum.Hours) { }
            public string Stored { get { return Param2; } set { Param2 = value; } }
        }

        [Fact]
        public void NT4AgentIsWindowsNT4AndNotANonWindowsAgent()
        {
            AgentOsInfo nt4 = AgentOsInfo.BuildFromInfoAndType("Windows NT 4.0", "NT4");
            AgentOsInfo linux = AgentOsInfo.BuildFromInfoAndType("Linux", "LINUX");

            Assert.Equal(WindowsVersion.WindowsNT4, nt4.WindowsVersion);
            Assert.NotEqual(linux.WindowsVersion, nt4.WindowsVersion);
        }

        [Fact]
        public void TypedPropertyGetterGivesTheDefaultForANullValue()
        {
            Assert.Null(ReflectionUtilities.GetProperty<string>(new Contact(), "Name"));
        }

        [Fact]
        public void ExecuteScriptWithAFractionalDelayLoadsAsStored()
        {
            var saved = new StoredExecuteScript(2.5f);
            var loaded = new StoredExecuteScript(0) { Stored = saved.Stored };

            Assert.Equal(2.5f, loaded.Delay);
        }

        [Fact]
        public void PromptOfScriptsThatRunEachOtherHasEachScriptsVariablesOnce()
        {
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
                try { prompt = ScriptPrompt.GetPromptForScript(7001); }
                catch (System.Exception e) { failure = e; }
            }, 512 * 1024);
            thread.Start();

            Assert.True(thread.Join(60000), "still running");
            Assert.Null(failure);
            Assert.Equal(new[] { "logPath|Log path?", "mode|Mode?" }, prompt.Variables.Select(v => v.Name + "|" + v.PromptText));
        }
    }
}
