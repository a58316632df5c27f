/*
 * Runs as a service that finds plugin DLLs in the parent of its own assembly's folder and drives
 * each plugin on its own thread. The constructor reads integer settings, sets the service flags,
 * installs an event log listener and a rolling file listener, and builds one RecurringTaskPlugin
 * per matching file; a failing step throws a LoadFailure subclass. Start and continue launch the
 * threads, while pause, stop and shutdown signal each plugin's cancel event and then join its
 * thread. Each thread loops: it loads or reloads its plugin, waits for the poll interval or until
 * cancelled, then calls Run. The m_pluginThreadsRunning flag keeps start and stop paired.
 */
using Valtania.Diagnostics;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;


namespace OnlineBackupMonitorService { 
    public class OnlineBackupMonitor : ServiceBase {
        /// <summary>
        /// Base for the exceptions the constructor's setup steps throw, so a caller can catch one
        /// type for a startup failure.
        /// </summary>
        [CoverageExclude]
        public class LoadFailure : Exception {
            public LoadFailure(String msg)
                : base(msg) {
            }
            public LoadFailure(String msg, Exception inner)
                : base(msg, inner) {
            }
        }

        [CoverageExclude]
        public class LoadOptionsFailure : LoadFailure {
            public LoadOptionsFailure(String msg)
                : base(msg) {
            }
            public LoadOptionsFailure(String msg, Exception inner)
                : base(msg, inner) {
            }
        }

        [CoverageExclude]
        public class ConfigureLogFailure : LoadFailure {
            public ConfigureLogFailure(String msg)
                : base(msg) {
            }
            public ConfigureLogFailure(String msg, Exception inner)
                : base(msg, inner) {
            }
        }

        [CoverageExclude]
        public class FindPluginsFailure : LoadFailure {
            public FindPluginsFailure(String msg)
                : base(msg) {
            }
            public FindPluginsFailure(String msg, Exception inner)
                : base(msg, inner) {
            }
        }

        
        protected internal const String c_appName = "OnlineBackupMonitorService";
        protected internal const String c_monitorPluginNameFilter = "*.MonitorPlugin.dll";
        protected internal const int c_defaultShutdownWaitTimeoutMsecs = 2000;
        /// <summary>
        /// 10,000,000 ms is about 2 hours 47 minutes; it is used only when a plugin's poll interval
        /// cannot be read.
        /// </summary>
        protected internal const int c_defaultWaitTimeBetweenRunsMsecs = 10000000;
        protected internal const int c_defaultMaxLogFileChars = 5000000;
        protected internal const int c_defaultMinutesBetweenEventLogEntries = 60; // If there is a failure in the logging mechanism, log this frequently
        /// <summary>
        /// With 3, a plugin is marked for reload on its fourth Run exception since its last
        /// successful load.
        /// </summary>
        protected internal const int c_defaultNumberOfFailuresBetweenRestarts = 3;

        // ShutdownWaitTimeoutMsecs - the amount of time that we give our plugin to shutdone before we kill it

        protected internal bool m_pluginThreadsRunning;

        /// <summary>
        /// Filled once by FindPlugins; while threads run, each entry also carries its thread and
        /// cancel event.
        /// </summary>
        protected internal List<RecurringTaskPlugin> RecurringPlugins { get; set; }
        protected internal TraceFileLogListener m_traceFileLogListener;
        // Configurable Options
        protected internal int ShutdownWaitTimeoutMsecs { get; set; }
        protected internal int MaxLogFileChars { get; set; }
        protected internal int MinutesBetweenEventLogEntries { get; set; }
        protected internal int NumberOfFailuresBetweenRestarts { get; set; }

        /// <summary>
        /// Cancel events of running plugin threads; a thread removes its own event under lock when
        /// it exits, and StopPluginThreads clears the list.
        /// </summary>
        protected internal List<ManualResetEvent> m_createdEvents = new List<ManualResetEvent>();
        

        /// <summary>
        /// Order matters: ConfigureLog uses MaxLogFileChars and MinutesBetweenEventLogEntries, so
        /// options must load first. A failure propagates as a LoadFailure subclass and aborts
        /// construction.
        /// </summary>
        public OnlineBackupMonitor() {
            m_pluginThreadsRunning = false;

            LoadConfigOptions();
            ConfigureServiceBase();
            ConfigureLog();
            FindPlugins();
        }

        /// <summary>
        /// Each setting comes through LoadConfigSetting, so a missing or zero value takes the
        /// default and only negative values are rejected; this keeps MaxLogFileChars positive, as
        /// the file listener asserts. A non-numeric value makes Convert throw, and the outer catch
        /// wraps that as LoadOptionsFailure.
        /// </summary>
        protected internal void LoadConfigOptions() {
            try {
                NameValueCollection appSettings = ConfigurationManager.AppSettings;
                ShutdownWaitTimeoutMsecs = LoadConfigSetting("shutdownWaitTimeoutMsecs", c_defaultShutdownWaitTimeoutMsecs);
                if (ShutdownWaitTimeoutMsecs < 0) {
                    throw new LoadOptionsFailure(
                        string.Format("Invalid config option for shutdownWaitTimeoutMsecs: {0}", 
                        ConfigurationManager.AppSettings["shutdownWaitTimeoutMsecs"]));
                }

                MaxLogFileChars = LoadConfigSetting("maxLogFileChars", c_defaultMaxLogFileChars);
                if (MaxLogFileChars < 0) {
                    throw new LoadOptionsFailure(
                        string.Format("Invalid config option for maxLogFileChars: {0}",
                        ConfigurationManager.AppSettings["maxLogFileChars"]));
                }

                MinutesBetweenEventLogEntries = 
                    LoadConfigSetting("minutesBetweenEventLogEntries", c_defaultMinutesBetweenEventLogEntries);
                if (MinutesBetweenEventLogEntries < 0) {
                    throw new LoadOptionsFailure(
                        string.Format("Invalid config option for minutesBetweenEventLogEntries: {0}",
                        ConfigurationManager.AppSettings["minutesBetweenEventLogEntries"]));
                }

                NumberOfFailuresBetweenRestarts = 
                    LoadConfigSetting("numberOfFailuresBetweenRestarts", c_defaultNumberOfFailuresBetweenRestarts);
                if (NumberOfFailuresBetweenRestarts < 0) {
                    throw new LoadOptionsFailure(
                        string.Format("Invalid config option for numberOfFailuresBetweenRestarts: {0}",
                        ConfigurationManager.AppSettings["numberOfFailuresBetweenRestarts"]));
                }
            } catch (LoadOptionsFailure) {
                // Rethrown unchanged so the specific invalid-value message is not wrapped a second
                // time.
                throw;
            } catch (Exception e) {
                throw new LoadOptionsFailure("Failed to load config options", e);
            }
        }

        /// <summary>
        /// Convert.ToInt32 returns 0 for a missing (null) key, so an absent key and an explicit "0"
        /// both yield the default; for example, a missing maxLogFileChars gives 5000000. Zero
        /// therefore can never be configured.
        /// </summary>
        protected internal int LoadConfigSetting(String appSettingsKey, int defaultValue) {
            int retVal = Convert.ToInt32(ConfigurationManager.AppSettings[appSettingsKey]);
            if (retVal == 0) {
                retVal = defaultValue;
            }
            return retVal;
        }
        
        /// <summary>
        /// Pause and continue are enabled so OnPause and OnContinue can stop and restart the plugin
        /// threads; AutoLog makes the base class record start, stop, pause and continue in the
        /// event log.
        /// </summary>
        protected internal void ConfigureServiceBase() {
            ServiceName = c_appName;
            AutoLog = true;
            CanHandlePowerEvent = false;
            CanHandleSessionChangeEvent = false;
            CanPauseAndContinue = true;
            CanShutdown = true;
            CanStop = true;
        }

        /// <summary>
        /// The log sits in the account's temporary directory and is named after the service, as
        /// OnlineBackupMonitorService.log.
        /// </summary>
        protected internal String LogPath {
            get {
                String logDirectory = Path.GetTempPath();
                return Path.Combine(logDirectory, String.Format("{0}.log", c_appName));
            }
        }
        
        /// <summary>
        /// The event log listener passes only warnings, errors and activity tracing. It also serves
        /// as the file listener's fallback when file writes fail. AutoFlush pushes each trace
        /// message out as soon as it is written.
        /// </summary>
        protected internal void ConfigureLog() {
            try {
                EventLogTraceListener eventTraceListener = new EventLogTraceListener(c_appName);
                eventTraceListener.Filter = new EventTypeFilter(SourceLevels.Warning | SourceLevels.ActivityTracing);
                Trace.Listeners.Add(eventTraceListener);

                m_traceFileLogListener = new TraceFileLogListener(LogPath, MaxLogFileChars, MinutesBetweenEventLogEntries, eventTraceListener);
                m_traceFileLogListener.TraceOutputOptions |= TraceOptions.DateTime | TraceOptions.ThreadId;
                
                Trace.Listeners.Add(m_traceFileLogListener);
                Trace.AutoFlush = true;
            } catch (Exception e) {
                throw new ConfigureLogFailure("Failed to setup trace listeners", e);
            }
        }

        /// <summary>
        /// CodeBase is a file URI, so it is first turned into a local path. Taking the directory
        /// name twice gives the parent of the folder that holds this assembly; for example,
        /// /srv/app/bin/Service.exe gives /srv/app.
        /// </summary>
        protected internal String PluginDirectory {
            get {
                Uri uri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Path.GetDirectoryName(uri.LocalPath));
            }
        }

        /// <summary>
        /// Only the top level of that directory is searched. Constructing each RecurringTaskPlugin
        /// loads nothing. When no file matches, the list stays empty and no threads are started
        /// later.
        /// </summary>
        protected internal void FindPlugins() {
            try {
                RecurringPlugins = new List<RecurringTaskPlugin>();
                String dllDirectory = PluginDirectory;

                String[] plugins = Directory.GetFiles(dllDirectory, c_monitorPluginNameFilter);
                foreach (String plugin in plugins) {
                    RecurringPlugins.Add(new RecurringTaskPlugin(plugin));
                }
            } catch (Exception e) {
                throw new FindPluginsFailure("Failed to find plugins", e);
            }
        }

        /// <summary>
        /// Start and continue launch threads only when none are running, so a repeated request does
        /// not trip the assertion in StartPluginThreads.
        /// </summary>
        [CoverageExclude]
        protected override void OnStart(string[] args) {
            base.OnStart(args);
            if (!m_pluginThreadsRunning) {
                StartPluginThreads();
            }
        }

        [CoverageExclude]
        protected override void OnContinue() {
            base.OnContinue();
            if (!m_pluginThreadsRunning) {
                StartPluginThreads();
            }
        }

        /// <summary>
        /// Pause, stop and shutdown share the same guarded teardown, so a stop that follows a pause
        /// does nothing more.
        /// </summary>
        [CoverageExclude]
        protected override void OnPause() {
            base.OnPause();
            if (m_pluginThreadsRunning) {
                StopPluginThreads();
            }
        }

        [CoverageExclude]
        protected override void OnStop() {
            base.OnStop();
            if (m_pluginThreadsRunning) {
                StopPluginThreads();
            }
        }

        [CoverageExclude]
        protected override void OnShutdown() {
            base.OnShutdown();
            if (m_pluginThreadsRunning) {
                StopPluginThreads();
            }
        }

        /// <summary>
        /// Each plugin gets a new unsignaled cancel event and a new thread, and the flag is set
        /// only after every thread has started. This must not be called while threads run, as the
        /// assertion checks.
        /// </summary>
        protected internal void StartPluginThreads() {
            Trace.Assert(!m_pluginThreadsRunning, "Starting Plugin Threads even though they are already started.");   
            Trace.TraceInformation("Starting Up OnlineBackupMonitorService");
            // Mono: the plugin threads would marshal the shared EventLog to their domains for the first time at once, which races
            System.Runtime.Remoting.RemotingServices.Marshal(EventLog);

            // Assigning CancelEvent and Thread replaces the ones from an earlier run, which
            // StopPluginThreads has already joined or aborted.
            foreach (RecurringTaskPlugin plugin in RecurringPlugins) {
                Thread newThread = new Thread(new ParameterizedThreadStart(RunPluginThread));
                ManualResetEvent cancelEvent = new ManualResetEvent(false);
                m_createdEvents.Add(cancelEvent);
                plugin.CancelEvent = cancelEvent;
                plugin.Thread = newThread;
                                
                newThread.Start(plugin);
            }

            m_pluginThreadsRunning = true;
        }
                
        /// <summary>
        /// This is a thread's whole life: it loads on each pass and keeps looping while
        /// WaitAndThenRun reports no cancellation. Load errors are only logged, so the loop goes on
        /// even if a plugin never loads.
        /// </summary>
        protected internal void RunPluginThread(object pluginObject) {
            Trace.Assert(
                pluginObject != null && 
                pluginObject.GetType() == typeof(RecurringTaskPlugin), 
                "Thread launched with invalid plugin");

            RecurringTaskPlugin plugin = (RecurringTaskPlugin)pluginObject;
            Trace.TraceInformation(String.Format("Starting Thread for {0}", plugin.PluginName));
            do {
                LoadLatestPlugin(plugin);
            } while (WaitAndThenRun(plugin));
        }

        /// <summary>
        /// A ThreadAbortException here means StopPluginThreads timed out during a load; it is
        /// logged and rethrown so the thread ends. Other errors are only logged, so the thread
        /// keeps its schedule.
        /// </summary>
        protected internal void LoadLatestPlugin(RecurringTaskPlugin plugin) {
            try {
                plugin.LoadLatest(EventLog);
            } catch (ThreadAbortException) {
                Trace.TraceError(
                    "{0} Error: Thread is being aborted while plugin is being loaded. Plugin load must be taking inordinately long.",
                    c_appName);
                throw;
            } catch (Exception e) {
                Trace.TraceError(
                    "{0} Error: Exception while loading the latest version of the {1} plugin: {2}",
                    c_appName,
                    plugin.FilePath,
                    e.ToString()
                );
            }
        }

        /// <summary>
        /// Returns false once the cancel event is signaled, which ends the thread's loop; otherwise
        /// it runs the plugin once and returns true.
        /// </summary>
        protected internal bool WaitAndThenRun(RecurringTaskPlugin plugin) {
            // If the plugin's interval cannot be read, including when no interface has loaded yet,
            // the default interval applies.
            int waitTimeBetweenRunsMsecs = c_defaultWaitTimeBetweenRunsMsecs;
            try {
                waitTimeBetweenRunsMsecs = plugin.Interface.PollIntervalMsecs;
            } catch (Exception e) {
                Trace.TraceError(
                    "{0} Error: Exception while determining how long to wait for the {1} plugin: {2}",
                    c_appName,
                    plugin.FilePath,
                    e.ToString()
                );
            }

            // WaitOne returns true when the event is signaled, so a stop request is seen at once
            // rather than after the interval ends. The event is then removed from the shared list
            // and closed.
            if (plugin.CancelEvent.WaitOne(waitTimeBetweenRunsMsecs)) {
                lock (m_createdEvents) {
                    m_createdEvents.Remove(plugin.CancelEvent);
                }
                plugin.CancelEvent.Close();
                Trace.TraceInformation(String.Format("Plugin at {0} shutting down...", plugin.FilePath));
                return false;
            }

            try {
                // The cancel event is passed to Run so the plugin can see a stop request during a
                // run.
                plugin.Interface.Run(plugin.CancelEvent);
            } catch (ThreadAbortException) {
                Trace.TraceError(
                    "{0} Error: Thread is being aborted. Plugin likely did not respond to cancel event",
                    c_appName);
            } catch (Exception) {
                Trace.TraceError(
                    "{0} Error: Exception in the Run method for the {1} Thread",
                    c_appName,
                    plugin.PluginName
                );
                
                // The pre-increment counts this failure first. With a limit of 3, failures one to
                // three are only logged; the fourth sets ForceReload, so LoadLatest reloads on the
                // next pass, and a successful load resets the count.
                if (++plugin.FailureCount > NumberOfFailuresBetweenRestarts) {
                    plugin.ForceReload = true;
                    Trace.TraceError(
                        "{0} Thread has had {1} exceptions while running. Restarting on next load.",
                        plugin.PluginName,
                        plugin.FailureCount
                    );
                }
            }

            return true;
        }

        /// <summary>
        /// All cancel events are set before any join, so the plugins wind down in parallel. Each
        /// join waits at most ShutdownWaitTimeoutMsecs; with three plugins and 2000 ms, the joins
        /// take at most about six seconds.
        /// </summary>
        protected internal void StopPluginThreads() {
            Trace.Assert(m_pluginThreadsRunning, "Stopping Plugin Threads even though they are already stopped.");
            
            foreach (RecurringTaskPlugin plugin in RecurringPlugins) {
                plugin.CancelEvent.Set();
            }

            // A failure for one plugin is logged and the loop moves on, so one bad plugin cannot
            // hold up the rest. TearDown is called only after a clean join.
            foreach (RecurringTaskPlugin plugin in RecurringPlugins) {
                try {
                    bool joinSuccess = plugin.Thread.Join(ShutdownWaitTimeoutMsecs);
                    if (joinSuccess) {
                        plugin.Interface.TearDown();
                    } else {
                        plugin.Thread.Abort();
                        Trace.TraceWarning(
                            "{0} Warning: The {1} Thread did not shut down in a timely manner",
                            c_appName,
                            plugin.FilePath
                        );
                    }
                } catch (Exception e) {
                    Trace.TraceError(
                        "{0} Error: Exception while shutting down the {1} Thread: {2}",
                        c_appName,
                        plugin.FilePath,
                        e.ToString()
                    );
                }
            }

            // The list is cleared under the same lock the threads use, because aborted threads
            // never removed their events.
            lock (m_createdEvents) {
                m_createdEvents.Clear();
            }
            m_pluginThreadsRunning = false;
        }
    }
}
