using System;
using System.Diagnostics;
using System.IO;

namespace Tests.Shared
{
    /// <summary>Where the alert-engine stand-in records this test process's posted alerts: a folder of its own
    /// (ALERTMGMT_DIR), so that test projects running at the same time don't see each other's alerts.
    /// Touch it before the first alert is posted.</summary>
    public static class AlertRecords
    {
        public static readonly string Folder = Choose();

        private static string Choose()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Pridavex.AlertMgmt-" + Process.GetCurrentProcess().Id);
            Environment.SetEnvironmentVariable("ALERTMGMT_DIR", folder);
            return folder;
        }
    }
}
