/*
 * Prepares, for each test, the machine state that the installer code reads: HKLM SOFTWARE registry
 * keys, a fresh copy of applicationHost.config named by IIS_APPLICATIONHOST_CONFIG, and a web root
 * folder. It also reads that config back with XPath. The static constructor runs once per test
 * process and fixes the registry folder and the log file. AppHost and WebRoot are null until Fresh
 * runs, and each call replaces them.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using KInstallNet.Common;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KInstallNet.Tests
{
    // The machine the installer runs on: Mono's file-backed registry (in Root, emptied at each run: Mono fixes its folder at first use),
    // a fresh applicationHost.config, the VSA web root.
    static class Machine
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "KInstallNet.Tests");
        public static string AppHost;
        public static string WebRoot;

        /// <summary>
        /// Runs once, on first use of Machine, and removes whatever earlier runs left under Root.
        /// </summary>
        static Machine()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Logger.Instance.LogFile = Path.Combine(Root, "KInstallNet.log");
        }

        // iisMajor 0: no IIS installed; webRoot false: the installer key has no web root
        public static void Fresh(int iisMajor = 10, bool klc = true, bool webRoot = true)
        {
            // Each call gets its own GUID-named folder, so files from earlier tests are left in
            // place rather than overwritten.
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            AppHost = Path.Combine(dir, "applicationHost.config");
            // The template config is taken from the test assembly's output folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applicationHost.config"), AppHost);
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", AppHost);
            WebRoot = Path.Combine(dir, "WebPages");
            Directory.CreateDirectory(WebRoot);
            if (klc)
                Directory.CreateDirectory(Path.Combine(WebRoot, "KLC"));
            // Deletes the whole SOFTWARE tree (false: no error if it is absent), so no value from
            // an earlier Fresh survives.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE", false);
            // When iisMajor is 0 or less, no IIS key is written at all.
            if (iisMajor > 0)
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SystemInfo.iisKey))
                    key.SetValue("MajorVersion", iisMajor);
            if (webRoot)
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LicenseCode.keyRoot))
                    key.SetValue("WebRootDir", WebRoot);
        }

        /// <summary>
        /// Loads the file again on each call so it sees what the code under test saved; paths are
        /// relative to the root element.
        /// </summary>
        public static XElement[] Select(string xPath)
        {
            return XDocument.Load(AppHost).Root.XPathSelectElements(xPath).ToArray();
        }

        public static string Value(string xPath)
        {
            // XPathEvaluate returns an object; for an attribute path it is a sequence of
            // XAttribute. The first attribute's value is returned, or null when nothing matches. A
            // path that selects elements fails at the cast.
            return ((System.Collections.IEnumerable)XDocument.Load(AppHost).Root.XPathEvaluate(xPath)).Cast<XAttribute>().Select(a => a.Value).FirstOrDefault();
        }
    }
}
