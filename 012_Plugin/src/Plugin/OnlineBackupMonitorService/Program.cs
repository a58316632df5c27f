using System.ServiceProcess;

namespace OnlineBackupMonitorService {
    [CoverageExclude]
    static class Program {
        static int Main() {
            try {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new OnlineBackupMonitor() };

                ServiceBase.Run(ServicesToRun);
            } catch {
                return 1;
            }

            return 0;
        }
    }
}
