/*
 * Tests OnlineBackupMonitor's plugin threads. It compiles a small plugin assembly at run time into
 * a temporary folder and watches the Trace lines the plugin writes. Each test gets its own folder
 * and monitor from the constructor; Dispose stops the threads, detaches both trace listeners and
 * deletes the folder. WritePlugin puts the version in both the file version and the trace text, so
 * WaitFor can tell which load of the plugin is running. The last two tests cover the rolling log
 * listener and a negative config value rejected inside a separate AppDomain.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.CSharp;
using OnlineBackupMonitorService;
using Xunit;

namespace OnlineBackupMonitorService.Tests {
    // Drives the service's plugin loader with a plugin DLL that the test compiles, laid out as the service expects.
    public class MonitorTests : IDisposable {
        /// <summary>
        /// Keeps every trace message; plugin threads write while the test reads, so each access
        /// locks the list.
        /// </summary>
        class Collect : TraceListener {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string m) { lock (Lines) Lines.Add(m); }
            public override void WriteLine(string m) { lock (Lines) Lines.Add(m); }
            /// <summary>
            /// Counts lines containing the text as a substring, not whole lines.
            /// </summary>
            public int Count(string text) { lock (Lines) return Lines.Count(l => l.Contains(text)); }
        }

        /// <summary>
        /// A unique folder per test instance, so plugin files from different tests never collide.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "monitortest-" + Guid.NewGuid().ToString("N"));
        readonly Collect m_trace = new Collect();
        readonly OnlineBackupMonitor m_monitor;

        public MonitorTests() {
            Directory.CreateDirectory(m_dir);
            // The interfaces assembly is copied next to the plugin so that the compiler can
            // reference it from that folder.
            File.Copy(typeof(OnlineBackupMonitorPluginInterfaces.IOnlineBackupRecurringTaskPlugin).Assembly.Location,
                Path.Combine(m_dir, "OnlineBackupMonitorPluginInterfaces.dll"));
            // Attached before the monitor is created so that every message from then on is
            // collected.
            Trace.Listeners.Add(m_trace);
            m_monitor = new OnlineBackupMonitor();
        }

        public void Dispose() {
            // Stops the threads only if a test left them running.
            if (m_monitor.m_pluginThreadsRunning) m_monitor.StopPluginThreads();
            Trace.Listeners.Remove(m_trace);
            // The monitor's own file listener is detached and closed so its log file is released
            // before the folder is deleted; a failed delete is ignored.
            Trace.Listeners.Remove(m_monitor.m_traceFileLogListener);
            m_monitor.m_traceFileLogListener.Close();
            try { Directory.Delete(m_dir, true); } catch (IOException) { }
        }

        string WritePlugin(int version, bool failRun) {
            string path = Path.Combine(m_dir, "Sample.MonitorPlugin.dll");
            string source = @"
[assembly: System.Reflection.AssemblyFileVersion(""1.0.0.@V"")]
namespace Sample.MonitorPlugin {
    public class Sample : OnlineBackupMonitorPluginInterfaces.IOnlineBackupRecurringTaskPlugin {
        public int PollIntervalMsecs { get { return 50; } }
        public void Setup(System.Diagnostics.EventLog log) { System.Diagnostics.Trace.WriteLine(""sample @V setup""); }
        public void Run(System.Threading.ManualResetEvent cancel) {
            System.Diagnostics.Trace.WriteLine(""sample @V run"");
            if (@FAIL) throw new System.InvalidOperationException(""run failed"");
        }
        public void TearDown() { System.Diagnostics.Trace.WriteLine(""sample @V teardown""); }
    }
}".Replace("@V", version.ToString()).Replace("@FAIL", failRun ? "true" : "false");
            var parameters = new CompilerParameters(
                new[] { "System.dll", Path.Combine(m_dir, "OnlineBackupMonitorPluginInterfaces.dll") }, path) { CompilerOptions = "/define:TRACE" };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // Any compile errors become the assertion message.
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
            return path;
        }

        void Start(string pluginPath) {
            // The monitor gets a list holding just this one plugin.
            m_monitor.RecurringPlugins = new List<RecurringTaskPlugin> { new RecurringTaskPlugin(pluginPath) };
            m_monitor.StartPluginThreads();
        }

        void WaitFor(string text, int count = 1) {
            var watch = Stopwatch.StartNew();
            while (m_trace.Count(text) < count && watch.ElapsedMilliseconds < 20000) Thread.Sleep(20);
            Assert.True(m_trace.Count(text) >= count, "no '" + text + "' in the trace");
        }

        [Fact]
        public void LoadsThePluginRunsItOnItsIntervalAndTearsItDownOnStop() {
            Start(WritePlugin(1, false));
            WaitFor("sample 1 setup");
            // Three runs at the plugin's 50 ms interval show that it keeps running.
            WaitFor("sample 1 run", 3);
            m_monitor.StopPluginThreads();
            // Stopping must tear the plugin down exactly once and clear the running flag.
            Assert.Equal(1, m_trace.Count("sample 1 teardown"));
            Assert.False(m_monitor.m_pluginThreadsRunning);
        }

        [Fact]
        public void ReloadsThePluginWhenItsFileVersionOnDiskGrows() {
            string path = WritePlugin(1, false);
            Start(path);
            WaitFor("sample 1 run");
            // Version 2 is written over the running plugin's file; the monitor must notice the
            // higher file version and load the new assembly.
            WritePlugin(2, false);
            WaitFor("sample 2 setup");
            WaitFor("sample 2 run");
        }

        [Fact]
        public void RepeatedRunFailuresForceAReload() {
            // With a threshold of 1, each throwing run leads to a reload, so a second setup shows
            // that a reload happened.
            m_monitor.NumberOfFailuresBetweenRestarts = 1;
            Start(WritePlugin(1, true));
            WaitFor("sample 1 setup", 2);
            Assert.True(m_trace.Count("sample 1 run") >= 2);
        }

        [Fact]
        public void TheLogGoesOnWhenItsFileIsGoneAtRollover() {
            string log = Path.Combine(m_dir, "rollover.log");
            // m_trace is passed in so that the listener's own error report lands in the collected
            // lines.
            var listener = new Valtania.Diagnostics.TraceFileLogListener(log, 20, 60, m_trace);
            listener.WriteLine("first line of the log");
            File.Delete(log); // a temp-folder cleaner takes the open log: the rollover's move fails
            listener.WriteLine("second");
            listener.WriteLine("third");
            listener.Close();
            // The failed rollover is reported once, and the log file then holds only the lines
            // written after the file was removed.
            Assert.Equal(1, m_trace.Count("Failed to close log and roll off backup file"));
            Assert.Equal("second\nthird\n", File.ReadAllText(log));
        }

        /// <summary>
        /// Derives from MarshalByRefObject so the constructor runs inside the other domain and only
        /// a string comes back; any exception becomes its type name and message.
        /// </summary>
        public class ConfigProbe : MarshalByRefObject {
            public string Construct() {
                try { new OnlineBackupMonitor(); return "constructed"; } catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
            }
        }

        [Fact]
        public void ANegativeSettingFailsWithLoadOptionsFailure() {
            string config = Path.Combine(m_dir, "negative.config");
            // A config file whose maxLogFileChars value is negative.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"maxLogFileChars\" value=\"-5\" /></appSettings></configuration>");
            // The new domain reads this config file, so the test's own configuration is untouched.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("negative", null, setup);
            try {
                var probe = (ConfigProbe)domain.CreateInstanceAndUnwrap(typeof(ConfigProbe).Assembly.FullName, typeof(ConfigProbe).FullName);
                Assert.Equal("LoadOptionsFailure: Invalid config option for maxLogFileChars: -5", probe.Construct());
            } finally {
                // Unloaded in finally, so a failed assert does not leave the domain behind.
                AppDomain.Unload(domain);
            }
        }
    }
}
