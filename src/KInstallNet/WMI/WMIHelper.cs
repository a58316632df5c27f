using System.Management;

namespace KInstallNet.WMI
{
    public static class WMIHelper
    {
        /// <summary>
        /// True when the WMI namespace root\nameSpace exists (e.g. "MicrosoftIISv2", the IIS 6 provider).
        /// </summary>
        public static bool WmiNameSpaceExists(string nameSpace)
        {
            // Only namespaces directly under root are searched, so a nested name such as "a\b"
            // never matches.
            ManagementScope root = new ManagementScope(new ManagementPath("root"));
            SelectQuery query = new SelectQuery("__NAMESPACE", "Name = '" + nameSpace + "'");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(root, query))
            using (ManagementObjectCollection found = searcher.Get())
                return found.Count > 0;
        }
    }
}
