/*
 * Handles IIS 6 configuration through WMI, and also keeps a shared, lazily created ServerManager.
 * SetMaxRequestEntityAllowed queries the root/MicrosoftIISv2 namespace and raises
 * AspMaxRequestEntityAllowed to the requested value on each IIsWebServerSetting currently below
 * it, writing each one back with Put. When the namespace is missing, it only logs. SetupIIS is not
 * implemented and always throws.
 */
using System;
using System.Linq;
using Microsoft.Web.Administration;
using System.Management;
using KInstallNet.Common;
using KInstallNet.WMI;
using System.Security.Principal;


namespace KInstallNet.IIS
{
    //Manage IIS6
    static class IIS6
    {
        /// <summary>
        /// A single instance shared by every caller of this static class. It is separate from the
        /// instance that IISManagement creates.
        /// </summary>
        private static ServerManager managedServerManager = null;

        internal static void SetupIIS(string siteName) {

            // IISManagement.IISInit catches this exception and returns -1, so IIS 6 setup through
            // that path always reports failure.
            throw new NotImplementedException("SetupIIS6 from KInstall.exe");
        }

        /// <summary>
        /// The WQL filter selects settings by value alone, so every matching IIsWebServerSetting is
        /// raised, whichever site it belongs to.
        /// </summary>
        internal static void SetMaxRequestEntityAllowed(string siteName, long maxRequestEntityAllowed) {
            long retVal = 0;

            SelectQuery wmiQuery;
            if (WMIHelper.WmiNameSpaceExists("MicrosoftIISv2")) 
            {
                Logger.Instance.WriteLine("MicrosoftIISv2 Found");
                // Only settings below the target come back. For example, with a target of 200000,
                // a site at 102400 is returned and updated, while one at 204800 is left alone.
                wmiQuery = new SelectQuery("Select * From IIsWebServerSetting where AspMaxRequestEntityAllowed < " + maxRequestEntityAllowed.ToString());
                Logger.Instance.WriteLine("MicrosoftIISv2 queried");
                // Queries run in this scope rather than the default root\cimv2 namespace.
                ManagementScope ms = new ManagementScope(new ManagementPath("root/MicrosoftIISv2"));
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, wmiQuery);
                Logger.Instance.WriteLine("Searcher object created.");

                using (searcher)
                using (ManagementObjectCollection results = searcher.Get())
                foreach (ManagementObject mObj in results) {
                    PropertyDataCollection coll = mObj.Properties;
                    if(coll.Count == 0) {
                        Logger.Instance.WriteLine("AspMaxRequestEntityAllowed is greater than " + maxRequestEntityAllowed.ToString());
                        //Nothing to do since current value is greater than maxRequestEntityAllowed
                        continue;
                    }
                    else {
                        foreach (var prop in coll) {
                            // The property must match by name ignoring case, be non-null and be a
                            // signed 32-bit integer. Only the first such property per object is
                            // changed.
                            if (prop.Value != null && prop.Name.Equals("AspMaxRequestEntityAllowed", StringComparison.InvariantCultureIgnoreCase)
                                    && prop.Type == CimType.SInt32) {
                                Logger.Instance.WriteLine("Found ASPMaxRequestEntityAllowed");
                                retVal = long.Parse(prop.Value.ToString());
                                // Convert.ToInt32 throws OverflowException for a target above
                                // Int32.MaxValue, and that happens before any Put for the current
                                // object.
                                prop.Value = Convert.ToInt32(maxRequestEntityAllowed);
                                mObj.Put();
                                break;
                            }
                        }
                    }
                }
            }
            else
        {
                Logger.Instance.WriteLine("MicrosoftIISv2 NOT Found");
            }

        }

        #region Helper functions

        /// <summary>Set an attribute on a section.</summary>
        /// <param name="config">The configuration</param>
        /// <param name="siteName">The site name</param>
        /// <param name="path">The path to set the attribute at</param>
        /// <param name="sectionName">The section to set the attribute on</param>
        /// <param name="attributeName">The attribute to set</param>
        /// <param name="attributeValue">The attribute value to set</param>
        private static void SetSectionAttribute(Configuration config, string siteName, string path, string sectionName, string attributeName, object attributeValue) {
            Logger.Instance.LogEvent("Getting Section " + sectionName);
            // path is appended straight after siteName, so it needs a leading '/'. For example,
            // "Default Web Site" plus "/upload" gives the location "Default Web Site/upload".
            ConfigurationSection section = config.GetSection(sectionName, siteName + path);
            if (section == null)
                throw new ApplicationException(string.Format("Could not find '{2}', Site: {0}, Path: {1}", siteName, path, sectionName));

            // This only changes the in-memory configuration. Nothing is saved until the
            // ServerManager that owns config commits its changes.
            section.Attributes[attributeName].Value = attributeValue;
            Logger.Instance.LogEvent(string.Format("Setting path '{0}', section '{1}', attribute '{2}' to '{3}'.", siteName + path, sectionName, attributeName, attributeValue));
            
        }

        /// <summary>
        /// Created on first read. The setter lets a caller supply a different ServerManager, for
        /// instance one shared with other code.
        /// </summary>
        internal static ServerManager ManagedServerManager {
            get {
                if (managedServerManager == null)
                    managedServerManager = new ServerManager();
                return managedServerManager;
            }
            set { managedServerManager = value; }

        }

        #endregion Helper functions
    }
}
