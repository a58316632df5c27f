/*
 * Runs IIS setup tasks for one site, choosing IIS7 or IIS6 helpers by the detected IIS major
 * version, and reads or changes that site's application pool and root path through a per-instance
 * ServerManager. Each operation returns a numeric code rather than throwing: SUCCESS (0), -1 when
 * a helper throws or the site is missing, -2 without administrative rights or when there are no
 * applications, and -3 for an unsupported version. The setup methods check for admin rights before
 * touching IIS.
 */
using System;
using System.IO;
using KInstallNet.Common;
using System.Security.Principal;
using Microsoft.Web.Administration;

namespace KInstallNet.IIS
{
    internal class IISManagement
    {
        /// <summary>
        /// Only success has a named constant here. The failure codes are written as literals in
        /// each method.
        /// </summary>
        internal static readonly int SUCCESS = 0;

        private ServerManager managedServerManager = null;

        private Site site = null;

        private string siteName = string.Empty;

        internal IISManagement() { }

        /// <summary>
        /// Any failure while creating the ServerManager or reading its sites is rethrown with the
        /// site name attached. An empty siteName resolves to "Default Web Site" through the
        /// SiteName getter.
        /// </summary>
        internal IISManagement(string siteName) : this() {

            try {
                SiteName = siteName;
                site = ManagedServerManager.Sites[SiteName];
            }
            catch( Exception e ) {
                throw new Exception( "Unable to find IIS Site: " + siteName, e );
            }

        }
        
        /// <summary>
        /// Sets the Maximum Entity Allowed per IIS.
        /// </summary>
        /// <param name="siteName"></param>
        /// <param name="maxRequestEntityAllowed"></param>
        /// <returns>SUCCESS(0), ADMIN(-2), FAILURE(-1)</returns>
        internal long SetMaxRequestEntityAllowed(string siteName, long maxRequestEntityAllowed) {
            long retCode = SUCCESS;
            Logger.Instance.WriteLine( "************ Starting GetMaxRequestEntityAllowed().****************************" );
            if(SystemInfo.IsAdmin() == false) {
                retCode = -2;
            }
            else {
                Version IIS = SystemInfo.IisVersion();
                
                // Every major version above 6 goes to the IIS7 helper. For example, version 10.0
                // is treated as IIS 7.
                if( IIS.Major > 6 ) {
                    try {
                        Logger.Instance.WriteLine( "Configuring IIS7." );
                        KInstallNet.IIS.IIS7.SetMaxRequestEntityAllowed( siteName, maxRequestEntityAllowed );
                        Logger.Instance.WriteLine( string.Format( "Set site: '{0}', maxRequestEntityAllowed={1}"
                                                                 , string.IsNullOrEmpty( siteName ) ? "ASPHost" : siteName
                                                                 , maxRequestEntityAllowed
                                                                 )
                                                 );
                    }
                    catch( Exception e ) {
                        Logger.Instance.LogEvent( e );
                        retCode = -1;
                    }
                }
                else if( IIS.Major == 6 ) {
                    try {
                        Logger.Instance.WriteLine( "Configuring IIS6." );
                        KInstallNet.IIS.IIS6.SetMaxRequestEntityAllowed( siteName, maxRequestEntityAllowed );
                        Logger.Instance.WriteLine( string.Format( "Set site: '{0}', maxRequestEntityAllowed={1}"
                                                                 , string.IsNullOrEmpty( siteName ) ? "ASPHost" : siteName
                                                                 , maxRequestEntityAllowed
                                                                 )
                                                 );
                    }
                    catch( Exception e ) {
                        Logger.Instance.LogEvent( e );
                        retCode = -1;
                    }

                }
                else {
                    Logger.Instance.WriteLine( "Invalid IIS Version for setting this parameter.  Version: " + IIS.Major.ToString() );
                    retCode = -3;
                }
            }

            return retCode;
        }

        /// <summary>
        /// Unlike SetMaxRequestEntityAllowed, any major version of 6 or below goes to
        /// IIS6.SetupIIS. That call always throws, so on those versions this method returns -1
        /// after logging.
        /// </summary>
        internal int IISInit() {
            int retCode = SUCCESS;
            Logger.Instance.WriteLine( "************ Starting IISInit().****************************" );
            if(SystemInfo.IsAdmin() == false) {
                retCode = -2;
            }
            else {
                Version IIS = SystemInfo.IisVersion();
                if(IIS.Major > 6) {
                    try {
                        Logger.Instance.WriteLine( "Configuring IIS7." );
                        KInstallNet.IIS.IIS7.SetupIIS( SiteName );
                    }
                    catch(Exception e) {
                        Logger.Instance.LogEvent(e);
                        retCode = -1;
                    }
                }
                else {
                    try {
                        Logger.Instance.WriteLine("Configuring IIS6.");
                        KInstallNet.IIS.IIS6.SetupIIS(SiteName);
                    }
                    catch(Exception e) {
                        Logger.Instance.LogEvent(e);
                        retCode = -1;
                    }
                }
            }

            return retCode;
        }

        /// <summary>
        /// Each IISManagement instance gets its own ServerManager, created on first use, so changes
        /// committed here do not go through IIS6's shared instance.
        /// </summary>
        internal ServerManager ManagedServerManager {
            get {
                if (managedServerManager == null)
                    managedServerManager = new ServerManager();
                return managedServerManager;
            }
            set { managedServerManager = value; }
        }

        /// <summary>
        /// A null or empty name is replaced with "Default Web Site" and stored on the first read,
        /// so every later read returns that name.
        /// </summary>
        internal string SiteName
        {
            get {
                if (string.IsNullOrEmpty(siteName))
                    siteName = "Default Web Site";
                return siteName;
            }
            set { siteName = value; }
        }

        /// <summary>
        /// Returns 0 when no site was found in the constructor or when the parameterless
        /// constructor was used.
        /// </summary>
        internal long SiteId
        {
            get {
                if (site != null)
                    return site.Id;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Gets the applicationPoolName for the Application under IISInit.SiteName.
        /// 
        /// This is expecting only 1 Application (Virtual Directory) with a base of '/' for the SiteName.
        /// 
        /// </summary>
        /// <param name="appPoolName"></param>
        /// <returns></returns>
        internal long GetApplicationPoolName(out string appPoolName) {
            long retCode = SUCCESS;
            appPoolName = string.Empty;
            // The site is looked up again by name here rather than using the one cached by the
            // constructor.
            Site currentSite = ManagedServerManager.Sites[SiteName];
            if( (currentSite != null) && (currentSite.Applications != null) && (currentSite.Applications.Count > 0) ) {
                appPoolName = currentSite.Applications[0].ApplicationPoolName;
                Logger.Instance.WriteLine("GetApplicationPoolName(): " + appPoolName);
            }
            else {
                retCode = -2;
                Logger.Instance.WriteLine("GetApplicationPoolName(): Site not found or there are no applications.");
            }

            return retCode;
        }

        /// <summary>
        /// Points the physical path of the site's root virtual directory, under the "/"
        /// application, at siteRootDirectory. It returns -1 without changing anything when the site
        /// is not found.
        /// </summary>
        internal long kSetWWWRoot(string siteRootDirectory) {
            long ret = SUCCESS;

            Site s = ManagedServerManager.Sites[SiteName];
            if(s == null) {
                ret = -1;
                Logger.Instance.WriteLine("Managed Site is null.");
            }
            else {
                s.Applications["/"].VirtualDirectories["/"].PhysicalPath = siteRootDirectory;
                // CommitChanges saves every pending change held by this instance's ServerManager,
                // not only this path.
                ManagedServerManager.CommitChanges();
            }
            return ret;
        }
    }
}
