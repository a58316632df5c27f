/*
 * Reads what the installer needs to know about the machine from the registry and from the current
 * Windows identity: the web root, whether the process runs as an administrator, and the installed
 * IIS version.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace KInstallNet.Common
{
    public static class SystemInfo
    {
        public static readonly string iisKey = @"SOFTWARE\Microsoft\InetStp";

        /// <summary>
        /// The VSA web root (holds cgi-bin, install, KLC, ActiveDirectory): value "WebRootDir" of the installer's key.
        /// </summary>
        public static string PridavexWebRootDir()
        {
            string webRoot = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LicenseCode.keyRoot))
            {
                // A missing key and a missing value both leave webRoot empty, so either case
                // reaches the exception below and an empty path is never returned.
                if (key != null)
                    webRoot = key.GetValue("WebRootDir", string.Empty).ToString();
            }
            if (string.IsNullOrEmpty(webRoot))
                throw new ApplicationException(string.Format("No web root: value WebRootDir of HKLM\\{0} is not set.", LicenseCode.keyRoot));
            return webRoot;
        }

        public static bool IsAdmin()
        {
            // True only when the current Windows identity is in the built-in Administrators role.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The installed IIS version (HKLM\SOFTWARE\Microsoft\InetStp MajorVersion.MinorVersion); 0.0 when IIS is not installed.
        /// </summary>
        public static Version IisVersion()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(iisKey))
            {
                if (key == null)
                    return new Version(0, 0);
                // If the key exists but a value is missing, that part defaults to 0. For example,
                // MajorVersion 10 with no MinorVersion gives 10.0.
                return new Version(Convert.ToInt32(key.GetValue("MajorVersion", 0)), Convert.ToInt32(key.GetValue("MinorVersion", 0)));
            }
        }
    }
}
