/*
 * Entry point that constructs and runs the service. Any exception, including a startup
 * LoadFailure, is written to the event log under the service's name, and the process exits with
 * code 1.
 */
using System.ServiceProcess;

namespace OnlineBackupMonitorService {
    [CoverageExclude]
    static class Program {
        static int Main() {
            try {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new OnlineBackupMonitor() };

                ServiceBase.Run(ServicesToRun);
            } catch (System.Exception e) {
                System.Diagnostics.EventLog.WriteEntry(OnlineBackupMonitor.c_appName, e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return 1;
            }

            return 0;
        }
    }
}
