// Test fixture: the SQL Server stand-in plus the Hermes stand-in (out/hermes/HermesRunner.exe: the "EventScheduler" web service
// and the runner of due endpoint events, polling every 200 ms) on free 127.0.0.1 ports; points the Hermes client at it.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Pridavex.Utility.HermesWebService;
using Tests.Shared;

namespace SOLMEZA.WebLib.Tests.Scheduler
{
    public sealed class HermesStandIn : IDisposable
    {
        public readonly SqlServerStandIn Db = new SqlServerStandIn();
        private readonly Process m_process;

        public HermesStandIn()
        {
            string exe = Path.Combine(Db.RepoRoot, "out", "hermes", "HermesRunner.exe");
            if (!File.Exists(exe) || !File.Exists(Path.Combine(Db.RepoRoot, "out", "hermes", "OnlineBackupPlugin.dll")))
            {
                using (Process build = Process.Start(new ProcessStartInfo("dotnet", "build stubs/Hermes/Runner/HermesRunner.csproj") { UseShellExecute = false, WorkingDirectory = Db.RepoRoot }))
                {
                    build.WaitForExit();
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" 200", exe, port, Db.ConnectionString))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["HERMES_STOP_ON_EOF"] = "1";
            var ready = new ManualResetEvent(false);
            var log = new StringBuilder();
            m_process = new Process { StartInfo = psi };
            m_process.OutputDataReceived += (s, e) => { if (e.Data == null) return; lock (log) log.AppendLine(e.Data); if (e.Data.StartsWith("Hermes web service listening")) ready.Set(); };
            m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            m_process.Start();
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
            if (!ready.WaitOne(TimeSpan.FromSeconds(60)))
            {
                Dispose();
                lock (log) throw new InvalidOperationException("The Hermes stand-in did not start:" + Environment.NewLine + log);
            }

            HermesWebServiceHelpers.Url = "http://127.0.0.1:" + port + "/EventScheduler";
        }

        public void Dispose()
        {
            try
            {
                if (!m_process.HasExited)
                {
                    m_process.StandardInput.Close();
                    if (!m_process.WaitForExit(5000)) m_process.Kill();
                }
            }
            catch (InvalidOperationException) { }
            catch (IOException) { }
            m_process.Dispose();
            Db.Dispose();
        }
    }
}
