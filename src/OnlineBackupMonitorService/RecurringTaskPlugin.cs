/*
 * Tracks one plugin DLL and hosts it in its own AppDomain with shadow copying, so the DLL on disk
 * can be replaced while the service runs. LoadLatest loads the plugin on first use, when
 * ForceReload is set, or when the file version on disk is higher than the loaded one. LoadPlugin
 * then builds a fresh domain through LoadInterfaceFromDLL, calls Setup and records the version.
 * Failures surface as LoadFailure subclasses, except that other errors in LoadPlugin become
 * LoadPluginFailure, which LoadLatest wraps in a LoadFailure. The service keeps the plugin's
 * thread, cancel event and failure count here and reads Interface to run it.
 */
using OnlineBackupMonitorPluginInterfaces;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace OnlineBackupMonitorService {
    public class RecurringTaskPlugin {
        [CoverageExclude]
        public class LoadFailure : Exception {
            public LoadFailure(string message) : base(message) { }
            public LoadFailure(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// Derives from Exception rather than LoadFailure, so LoadLatest wraps it instead of
        /// rethrowing it as it is.
        /// </summary>
        [CoverageExclude]
        public class LoadPluginFailure : Exception {
            public LoadPluginFailure(string message) : base(message) { }
            public LoadPluginFailure(string message, Exception inner) : base(message, inner) { }
        }

        [CoverageExclude]
        public class PluginMissing : LoadFailure {
            public PluginMissing(string message) : base(message) { }
            public PluginMissing(string message, Exception inner) : base(message, inner) { }
        }

        [CoverageExclude]
        public class PluginClassMissing : LoadFailure {
            public PluginClassMissing(string message) : base(message) { }
            public PluginClassMissing(string message, Exception inner) : base(message, inner) { }
        }

        [CoverageExclude]
        public class PluginInvalidClass : LoadFailure {
            public PluginInvalidClass(string message) : base(message) { }
            public PluginInvalidClass(string message, Exception inner) : base(message, inner) { }
        }

        [CoverageExclude]
        public class InvalidAssembly : LoadFailure {
            public InvalidAssembly(string message) : base(message) { }
            public InvalidAssembly(string message, Exception inner) : base(message, inner) { }
        }

        [CoverageExclude]
        public class CannotLoadVersion : LoadFailure {
            public CannotLoadVersion(string message) : base(message) { }
            public CannotLoadVersion(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// A shadow directory path longer than this many characters is replaced by a temporary
        /// path.
        /// </summary>
        protected const int DANGEROUSLY_LONG_PATH_LENGTH = 100;
        // Mono: plugin threads creating AppDomains at the same moment can fail (ObjRef.get_ServerType)
        private static readonly object s_createDomainLock = new object();

        public string FilePath { get; protected set; }
        public OnlineBackupRecurringTaskPluginWrapper Interface { get; protected set; }
        public ManualResetEvent CancelEvent { get; set; }
        public Thread Thread { get; set; }
        public int FailureCount { get; set; }
        public bool ForceReload { get; set; }

        protected internal Version FileVersion { get; set; }
        protected internal AppDomain Domain { get; set; }

        public string PluginName { get; set; }

        protected string DomainPath { get; set; }
        protected internal string ShadowCopyPath { get; set; }

        /// <summary>
        /// One instance per plugin, passed to SetupListeners again in each new domain when the
        /// plugin reloads.
        /// </summary>
        private TraceMarshaller m_traceMarshaller = new TraceMarshaller();

        /// <summary>
        /// Nothing is loaded here. For Foo.MonitorPlugin.dll, PluginName is Foo.MonitorPlugin and
        /// the shadow directory is Foo.Shadow under the service's base directory.
        /// </summary>
        public RecurringTaskPlugin(string filePath) {
            this.FilePath = filePath;
            
            PluginName = Path.GetFileNameWithoutExtension(FilePath);
            DomainPath = Path.GetDirectoryName(FilePath);

            ShadowCopyPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, string.Format(@"{0}.Shadow", PluginName.Replace(".MonitorPlugin", "")));

            // GetTempFileName creates an empty file; deleting it leaves a unique, unused path that
            // LoadInterfaceFromDLL later creates as a directory.
            if (ShadowCopyPath.Length > DANGEROUSLY_LONG_PATH_LENGTH) {
                ShadowCopyPath = Path.GetTempFileName();
                File.Delete(this.ShadowCopyPath);
            }
        }

        public void LoadLatest(EventLog eventLog) {
            try {
                if (FileVersion == null || ForceReload) {
                    LoadPlugin(eventLog);
                } else {
                    Version versionOnDisk = GetVersionOnDisk();
                    if (versionOnDisk > FileVersion) {
                        LoadPlugin(eventLog);
                    }
                }
            } catch (LoadFailure) {
                throw;
            } catch (Exception e) {
                throw new LoadFailure("Failed to load plugin", e);
            }
        }

        /// <summary>
        /// The on-disk version is read before Setup is called. FileVersion and FailureCount change
        /// only after Setup succeeds, so if Setup throws, the next pass compares against the old
        /// version again.
        /// </summary>
        protected internal void LoadPlugin(EventLog eventLog) {
            try {
                OnlineBackupRecurringTaskPluginWrapper loadedPlugin = LoadInterfaceFromDLL();
                Trace.Assert(loadedPlugin != null, "LoadInterface should have setup the interface");
                Version fileVersionOnDisk = GetVersionOnDisk();
                loadedPlugin.Setup(eventLog);
                Interface = loadedPlugin;
                FileVersion = fileVersionOnDisk;
                Trace.TraceInformation(String.Format("{0} is version {1}", PluginName, FileVersion));
                FailureCount = 0;
            } catch (LoadFailure) {
                throw;
            } catch (Exception e) {
                throw new LoadPluginFailure("Failed to load plugin", e);
            }
        }

        /// <summary>
        /// The old domain is unloaded first and the previous Interface proxy is dropped before a
        /// new one is built; errors from the unload are only logged.
        /// </summary>
        protected internal OnlineBackupRecurringTaskPluginWrapper LoadInterfaceFromDLL() {
            try {
                if (!File.Exists(FilePath)) {
                    throw new PluginMissing("Could not find the plugin to load");
                }

                if (Domain != null) {
                    try {
                        AppDomain.Unload(this.Domain);
                        Interface = null;
                    } catch (Exception e) {
                        Trace.TraceInformation(
                            String.Format(
                                "Caught an exeption when unloading the current AppDomain, this should be ignored.  ex: {0}", 
                                e.ToString()
                            )
                        );
                    }
                }

                // The shadow cache is rebuilt empty on every load, so copies from a previous
                // version are not reused.
                if (Directory.Exists(ShadowCopyPath)) {
                    Directory.Delete(ShadowCopyPath, true);
                }

                Directory.CreateDirectory(ShadowCopyPath);

                // Assemblies resolve from the plugin's directory, with the service's base
                // directory as an extra probing path. With shadow copying they are loaded from
                // copies under CachePath, which leaves the originals free to be replaced.
                AppDomainSetup loaderAppDomainSetup = new AppDomainSetup();
                loaderAppDomainSetup.ApplicationBase = DomainPath;
                loaderAppDomainSetup.CachePath = ShadowCopyPath;
                loaderAppDomainSetup.ApplicationName = PluginName;
                loaderAppDomainSetup.PrivateBinPath = AppDomain.CurrentDomain.BaseDirectory;
                loaderAppDomainSetup.ShadowCopyFiles = "true";
                loaderAppDomainSetup.ShadowCopyDirectories = DomainPath;
                lock (s_createDomainLock) {
                    Domain = AppDomain.CreateDomain(this.PluginName, null, loaderAppDomainSetup);
                }

                // The file path is stored in the new domain under this key for code there to read.
                // The wrapper is then created inside that domain and returned as a proxy.
                Domain.SetData("PluginFilePath", FilePath);            
                OnlineBackupRecurringTaskPluginWrapper loadedPlugin = 
                    (OnlineBackupRecurringTaskPluginWrapper)Domain.CreateInstanceAndUnwrap(
                        "OnlineBackupMonitorPluginInterfaces", 
                        "OnlineBackupMonitorPluginInterfaces.OnlineBackupRecurringTaskPluginWrapper"
                    ); 
                
                
                // A false result means the DLL lacks the expected class, which is reported as
                // PluginClassMissing.
                if (!loadedPlugin.VerifyPlugin()) {
                    throw new PluginClassMissing(String.Format("{0} does not have the correct class name", FilePath));
                }

                loadedPlugin.SetupListeners(m_traceMarshaller);
                
                return loadedPlugin;

            } catch (LoadFailure) {
                throw;
            } catch (Exception e) {
                // An InvalidCastException as the inner exception is reported as the class not
                // implementing the plugin interface; any other error means the assembly could not
                // be loaded.
                if (e.InnerException is InvalidCastException) {
                    throw new PluginInvalidClass(String.Format("{0} does not implement the correct interface", FilePath));
                }

                throw new InvalidAssembly(String.Format("Failed to load plugin {0}", FilePath), e);
            }
        }

        protected internal Version GetVersionOnDisk() {
            try {
                FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(FilePath);
                string stringFileVersion = versionInfo.FileVersion;
                return new Version(stringFileVersion);
            } catch (Exception e) {
                throw new CannotLoadVersion(String.Format("Failed to get version information for plugin {0}", FilePath), e);
            }
        }
    }
}
