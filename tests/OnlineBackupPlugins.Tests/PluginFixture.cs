// The outside world of the plugins in a test: the SQL Server stand-in (the VSA database) and the licence server
// stand-in (stubs/LicenceServer, which refuses every request), both on free 127.0.0.1 ports; the plugins' settings
// (vsaConnectionString, BillingServiceBaseAddress) point at them.
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Tests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every class marked [Collection("plugins")] shares this one PluginFixture, and with it one
/// database and one licence server.
/// </summary>
[CollectionDefinition("plugins")]
public class PluginCollection : ICollectionFixture<PluginFixture> { }

public sealed class PluginFixture : IDisposable
{
    readonly StandInProcess m_licenceServer;

    public SqlServerStandIn Db { get; private set; }

    public PluginFixture()
    {
        Db = new SqlServerStandIn();
        Pridavex.Utility.ConnectionString.ConnectionFactory.ConnectionString = Db.ConnectionString;
        _ = AlertRecords.Folder; // before any alert is posted

        // The stub is built only when its dll is missing.
        StandInProcess.BuildIfMissing(Db.RepoRoot, "stubs/LicenceServer/LicenceServer.csproj", "stubs/LicenceServer/bin/Debug/LicenceServer.dll");
        int port = StandInProcess.FreePort();
        m_licenceServer = new StandInProcess("licence server", "dotnet",
            "\"" + Path.Combine(Db.RepoRoot, "stubs", "LicenceServer", "bin", "Debug", "LicenceServer.dll") + "\" " + port, Db.RepoRoot, "Licence server stand-in listening");

        // the setting the service's config file gives the plugins. Mono's RefreshSection reloads nothing: the setting goes
        // into the configuration its config system has loaded (AppSettings is made from it on each read)
        ConfigurationManager.GetSection("appSettings");
        // Reads private fields of Mono's configuration system; the GetSection call above makes it
        // load its configuration so that cfg is set.
        object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var config = (Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
        config.AppSettings.Settings.Remove("BillingServiceBaseAddress");
        config.AppSettings.Settings.Add("BillingServiceBaseAddress", "http://127.0.0.1:" + port + "/endpoints/");
    }

    public void Dispose()
    {
        m_licenceServer.Dispose();
        Db.Dispose();
    }
}
