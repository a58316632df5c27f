// The outside world of the plugins in a test: the SQL Server stand-in (the VSA database) and the licence server
// stand-in (stubs/LicenceServer, which refuses every request), both on free 127.0.0.1 ports; the plugins' settings
// (vsaConnectionString, BillingServiceBaseAddress) point at them.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Tests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("plugins")]
public class PluginCollection : ICollectionFixture<PluginFixture> { }

public sealed class PluginFixture : IDisposable
{
    readonly Process m_licenceServer;

    public SqlServerStandIn Db { get; private set; }

    public PluginFixture()
    {
        Db = new SqlServerStandIn();
        Pridavex.Utility.ConnectionString.ConnectionFactory.ConnectionString = Db.ConnectionString;
        _ = AlertRecords.Folder; // before any alert is posted

        string dll = Path.Combine(Db.RepoRoot, "stubs", "LicenceServer", "bin", "Debug", "LicenceServer.dll");
        if (!File.Exists(dll)) Run("build \"" + Path.Combine(Db.RepoRoot, "stubs", "LicenceServer", "LicenceServer.csproj") + "\"");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var ready = new ManualResetEvent(false);
        m_licenceServer = new Process { StartInfo = DotNet("\"" + dll + "\" " + port) };
        m_licenceServer.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) ready.Set(); };
        m_licenceServer.Start();
        m_licenceServer.BeginOutputReadLine();
        if (!ready.WaitOne(30000))
        {
            Dispose();
            throw new InvalidOperationException("The licence server stand-in did not start");
        }

        // the setting the service's config file gives the plugins. Mono's RefreshSection reloads nothing: the setting goes
        // into the configuration its config system has loaded (AppSettings is made from it on each read)
        ConfigurationManager.GetSection("appSettings");
        object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var config = (Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
        config.AppSettings.Settings.Remove("BillingServiceBaseAddress");
        config.AppSettings.Settings.Add("BillingServiceBaseAddress", "http://127.0.0.1:" + port + "/endpoints/");
    }

    public void Dispose()
    {
        if (!m_licenceServer.HasExited) m_licenceServer.Kill();
        m_licenceServer.Dispose();
        Db.Dispose();
    }

    static ProcessStartInfo DotNet(string args)
    {
        var psi = new ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (string v in new[] { "MSBuildExtensionsPath", "MSBUILD_EXE_PATH", "MSBuildSDKsPath", "MSBuildLoadMicrosoftTargetsReadOnly" })
        {
            psi.EnvironmentVariables.Remove(v);
        }
        return psi;
    }

    static void Run(string args)
    {
        using (var p = Process.Start(DotNet(args)))
        {
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }
    }
}
