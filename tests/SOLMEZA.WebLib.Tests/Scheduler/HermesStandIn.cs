// Test fixture: the SQL Server stand-in plus the Hermes stand-in (out/hermes/HermesRunner.exe: the "EventScheduler" web service
// and the runner of due endpoint events, polling every 200 ms) on free 127.0.0.1 ports; points the Hermes client at it.
using System;
using System.IO;
using Pridavex.Utility.HermesWebService;
using Tests.Shared;

namespace SOLMEZA.WebLib.Tests.Scheduler
{
    public sealed class HermesStandIn : IDisposable
    {
        public readonly SqlServerStandIn Db = new SqlServerStandIn();
        private readonly StandInProcess m_process;

        public HermesStandIn()
        {
            // The plugin assembly is listed as an output too, so it is built whenever either file
            // is absent.
            StandInProcess.BuildIfMissing(Db.RepoRoot, "stubs/Hermes/Runner/HermesRunner.csproj", "out/hermes/HermesRunner.exe", "out/hermes/OnlineBackupPlugin.dll");
            int port = StandInProcess.FreePort();
            // The process is started with the executable path, the port, the connection string and
            // a final 200, in that order.
            m_process = new StandInProcess("Hermes", "mono", string.Format("\"{0}\" {1} \"{2}\" 200", Path.Combine(Db.RepoRoot, "out", "hermes", "HermesRunner.exe"),
                port, Db.ConnectionString), Db.RepoRoot, "Hermes web service listening", "HERMES_STOP_ON_EOF");
            HermesWebServiceHelpers.Url = "http://127.0.0.1:" + port + "/EventScheduler";
        }

        public void Dispose()
        {
            // The runner is stopped before the database it polls is disposed.
            m_process.Dispose();
            Db.Dispose();
        }
    }
}
