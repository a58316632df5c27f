/*
 * Configures IIS 7 for one website by editing the server's applicationHost configuration through
 * Microsoft.Web.Administration. SetupIIS is the main path. It opens one ServerManager, reads the
 * applicationHost configuration and passes that Configuration to helpers. Each helper fetches a
 * section at siteName + path and then sets values or merges entries, and everything is committed
 * once at the end. An exception before that commit means none of these edits are written. The
 * Add...Elements helpers call single-entry helpers that remove a matching entry before adding a
 * fresh one, so reruns replace entries rather than duplicate them. SetMaxRequestEntityAllowed
 * works alone with its own ServerManager, while WriteSections and WriteLocationPaths only log the
 * configuration's structure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.Administration;
using KInstallNet.Common;
using System.IO;

namespace KInstallNet.IIS
{
    /// <summary>
    /// This class is used to configure IIS 7 by modifying its ApplicationHost.config file.
    /// </summary>
    internal static class IIS7
    {
        #region Private Variables
        /// <summary>
        /// Integer variable representing the current depth of sections being scanned.
        /// </summary>
        private static int depth = 0;
        #endregion

        #region SetMaxRequestEntityAllowed
        /// <summary>
        /// Sets system.webServer\asp\limits\maxRequestEntityAllowed attribbute.
        /// </summary>
        /// <param name="siteName">Website Name.</param>
        /// <param name="maxRequestEntityAllowed">Value for maxRequestEntityAllowed</param>
        internal static void SetMaxRequestEntityAllowed(string siteName, long maxRequestEntityAllowed)
        {
            // Uses its own ServerManager rather than one shared with SetupIIS, so the
            // CommitChanges below writes this one change on its own.
            using (ServerManager srvMgr = new ServerManager())
            {
                Microsoft.Web.Administration.Configuration config = srvMgr.GetApplicationHostConfiguration();
                // The second argument is the location path; passing only siteName targets the site
                // root, so the limit applies to the whole site unless a deeper location overrides
                // it.
                ConfigurationSection sectionAsp = config.GetSection("system.webServer/asp", siteName);
                ConfigurationElement sectionAspLimits = sectionAsp.GetChildElement("limits");
                // A missing limits element or attribute ends the call with an ApplicationException
                // before CommitChanges, so nothing is written.
                if (sectionAspLimits == null)
                    throw new ApplicationException("Unable to find system.webServer/asp/limits element");
                ConfigurationAttribute attributeMaxRequestEntityAllowed = sectionAspLimits.GetAttribute("maxRequestEntityAllowed");
                if (attributeMaxRequestEntityAllowed == null)
                    throw new ApplicationException("Unable to find the attribute maxRequestEntityAllowed");
                // The long is assigned as an object and is not range-checked here.
                attributeMaxRequestEntityAllowed.Value = maxRequestEntityAllowed;
                srvMgr.CommitChanges();
            }
        }
        #endregion

        #region SetupIIS
        /// <summary>
        /// Sets all the specific settings for the VSA Web Site.
        /// </summary>
        /// <param name="siteName">Name of the Website.</param>
        internal static void SetupIIS(string siteName)
        {
            // Every physical path below is built from this web root, so the CGI restriction
            // entries, the script processor and the ActiveDirectory application all follow
            // wherever SystemInfo says the web root is.
            string pridavexHomeDir = SystemInfo.PridavexWebRootDir();
            string adPhysPath = Path.Combine(pridavexHomeDir, "ActiveDirectory");
            // One access policy string is reused for the site root and four subpaths near the end
            // of the method, granting script, write and read on each.
            string accessPolicy = "Script, Write, Read";
            using (ServerManager serverManager = new ServerManager())
            {
                // All edits below go into the same in-memory configuration and are written only by
                // the single CommitChanges at the end; any exception skips that commit.
                try
                {
                    Microsoft.Web.Administration.Configuration config = serverManager.GetApplicationHostConfiguration();

                    if (config == null)
                    {
                        throw new InvalidDataException("Unable to read ApplicationHostConfiguration");
                    }
                    
                    // Changes the server-wide default override mode of the httpErrors section to
                    // Allow; this runs before AddErrorElements edits httpErrors at the site path
                    // in the same uncommitted configuration.
                    SetAllowOverRideDefault(config, "system.webServer", "httpErrors", "Allow");

                    //Set Default App Pool Settings
                    SetApplicationPool(serverManager, "DefaultAppPool", true, ManagedPipelineMode.Classic, "v2.0", ProcessModelIdentityType.NetworkService);
                
                    //Set the CGI Restrictions
                    List<IISSettings.CgiRestriction> restrictions = new List<IISSettings.CgiRestriction>();
                    // AddCgiRestriction keys each entry by its full path and replaces an existing
                    // entry with the same path, so rerunning setup does not add duplicates.
                    restrictions.Add(new IISSettings.CgiRestriction(pridavexHomeDir, @"cgi-bin\KExecCmd.exe", true, @"Pridavex VSA", "Pridavex"));
                    restrictions.Add(new IISSettings.CgiRestriction(pridavexHomeDir, @"cgi-bin\KUpload.dll", true, @"Pridavex VSA", "Pridavex"));
                    restrictions.Add(new IISSettings.CgiRestriction(pridavexHomeDir, @"install\IISinit.exe", true, @"Pridavex VSA", "Pridavex"));
                    // AddCgiRestrictionElements reads the section at the path argument alone, so
                    // the empty string here edits the server-level isapiCgiRestriction list.
                    AddCgiRestrictionElements(config, siteName, string.Empty, restrictions);

                    //Set the error pages.
                    List<IISSettings.ErrorPage> errorPages = new List<IISSettings.ErrorPage>();
                    // Maps status 500 with sub-status 100 to an ASP page executed as a URL
                    // (ExecuteURL); an existing 500.100 entry is replaced.
                    errorPages.Add(new IISSettings.ErrorPage(500, 100, string.Empty, @"/Errors/logAspError.asp", "ExecuteURL"));
                    AddErrorElements(config, siteName, string.Empty, errorPages);

                    // This is the same executable allowed as a CGI restriction above; the
                    // CgiModule handlers for .inc, .txt, .sql and .tbl below use it as their
                    // script processor.
                    string installScriptProcessor = Path.Combine(pridavexHomeDir, @"install\IISinit.exe");
                    //Add In Handler Mappings
                    List<IISSettings.HandlerMapping> htmlHandlers = new List<IISSettings.HandlerMapping>();
                    // The five SSINC entries send .htm, .html, .stm, .shtm and .shtml files for
                    // any verb to ServerSideIncludeModule. Mappings are matched by name, so an
                    // existing entry with the same name is replaced.
                    htmlHandlers.Add(new IISSettings.HandlerMapping(@"SSINC-htm", @"*.htm", @"*", @"ServerSideIncludeModule", "File", String.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
                    htmlHandlers.Add(new IISSettings.HandlerMapping(@"SSINC-html", @"*.html", @"*", @"ServerSideIncludeModule", "File", String.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
                    htmlHandlers.Add(new IISSettings.HandlerMapping(@"SSINC-stm", @"*.stm", @"*", @"ServerSideIncludeModule", "File", String.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
                    htmlHandlers.Add(new IISSettings.HandlerMapping(@"SSINC-shtm", @"*.shtm", @"*", @"ServerSideIncludeModule", "File", String.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
                    htmlHandlers.Add(new IISSettings.HandlerMapping(@"SSINC-shtml", @"*.shtml", @"*", @"ServerSideIncludeModule", "File", String.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
                    // Routes *.rails requests through IsapiModule to the aspnet_isapi.dll under
                    // the v2.0.50727 framework folder; the path is stored as written, including
                    // %windir%.
                    htmlHandlers.Add(new IISSettings.HandlerMapping(@"KRails", @"*.rails", @"*", @"IsapiModule", "Unspecified", @"%windir%\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll", @"Script", string.Empty, string.Empty, string.Empty));
                    htmlHandlers.Add(new IISSettings.HandlerMapping(@"IncludeFileHandler", @"*.inc", @"*", "CgiModule", "File", installScriptProcessor, "Script", string.Empty, string.Empty, string.Empty));
                    htmlHandlers.Add(new IISSettings.HandlerMapping(@"TxtFileHandler", @"*.txt", @"*", "CgiModule", "File", installScriptProcessor, "Script", string.Empty, string.Empty, string.Empty));
                    htmlHandlers.Add(new IISSettings.HandlerMapping(@"SqlFileHandler", @"*.sql", @"*", "CgiModule", "File", installScriptProcessor, "Script", string.Empty, string.Empty, string.Empty));
                    htmlHandlers.Add(new IISSettings.HandlerMapping(@"TblFileHandler", @"*.tbl", @"*", "CgiModule", "File", installScriptProcessor, "Script", string.Empty, string.Empty, string.Empty));
                    
                    // These mappings go to the site root (empty path); the same helper is called
                    // again below for /cgi-bin.
                    AddHandlerMappingElements(config, siteName, string.Empty, htmlHandlers, @"Read, Write, Script");
                    
                    List<IISSettings.HandlerMapping> cgiHandlers = new List<IISSettings.HandlerMapping>();
                    // CGI-Exec runs any *.exe through CgiModule and requires Execute access.
                    cgiHandlers.Add(new IISSettings.HandlerMapping(@"CGI-Exec", @"*.exe", @"*", "CgiModule", "File", String.Empty, "Execute", string.Empty, string.Empty, string.Empty));

                    // Written at the /cgi-bin location only, so the *.exe mapping applies at and
                    // under that folder and not at the site root.
                    AddHandlerMappingElements(config, siteName, @"/cgi-bin", cgiHandlers, @"Script, Execute, Write, Read");

                    List<IISSettings.MimeType> mimeType = new List<IISSettings.MimeType>();
                    // The extension ".*" serves every file as text/plain; the same one-entry list
                    // is applied to two install subfolders.
                    mimeType.Add(new IISSettings.MimeType(".*", "text/plain"));

                    AddMimeTypeElements(config, siteName, @"/install/GetFiles", mimeType);
                    AddMimeTypeElements(config, siteName, @"/install/Recovery", mimeType);

                    // The three extra MIME mappings are added only when a KLC folder exists under
                    // the web root; each one gets a fresh single-entry list scoped to its own
                    // resources subfolder.
                    if (Directory.Exists(Path.Combine(pridavexHomeDir, "KLC")))
                    {
                        mimeType = new List<IISSettings.MimeType>();
                        mimeType.Add(new IISSettings.MimeType(".xpi", "application/x-xpinstall"));

                        AddMimeTypeElements(config, siteName, @"/KLC/resources/xpi", mimeType);

                        mimeType = new List<IISSettings.MimeType>();
                        mimeType.Add(new IISSettings.MimeType(".dmg", "application/octet-stream"));

                        AddMimeTypeElements(config, siteName, @"/KLC/resources/dmg", mimeType);

                        mimeType = new List<IISSettings.MimeType>();
                        mimeType.Add(new IISSettings.MimeType(".crx", "application/x-chrome-extension"));

                        AddMimeTypeElements(config, siteName, @"/KLC/resources/crx", mimeType);
                    }

                    //Create/modify the ActiveDirectory Virtual Directory and Application paths
                    ConfigureApplicationVirtualDir(serverManager, siteName, adPhysPath, "/ActiveDirectory", "DefaultAppPool");

                    // Attributes set directly on the asp section: response buffering and parent
                    // paths are both enabled.
                    SetSectionAttribute(config, siteName, string.Empty, "system.webServer/asp", "bufferingOn", "true");
                    SetSectionAttribute(config, siteName, string.Empty, "system.webServer/asp", "enableParentPaths", "true");
                    // The overload with a child element name writes into asp/limits; 8388608 is 8
                    // × 1024 × 1024 bytes of buffering, and the TimeSpan on the next line is three
                    // minutes.
                    SetSectionAttribute(config, siteName, string.Empty, "system.webServer/asp", "bufferingLimit", 8388608, "limits");
                    SetSectionAttribute(config, siteName, string.Empty, "system.webServer/asp", "scriptTimeout", new System.TimeSpan(0, 3, 0), "limits");
                    // Disables the integrated-mode configuration validation check for the site
                    // root.
                    SetSectionAttribute(config, siteName, string.Empty, "system.webServer/validation", "validateIntegratedModeConfiguration", "false");
                    // Each call targets siteName + path; for a site named MySite the next line
                    // gives "MySite/Install". The section must resolve there, or
                    // SetSectionAttribute throws and the whole setup is abandoned before commit.
                    SetSectionAttribute(config, siteName, string.Empty, "system.webServer/handlers", "accessPolicy", accessPolicy);
                    SetSectionAttribute(config, siteName, "/Install", "system.webServer/handlers", "accessPolicy", accessPolicy);
                    SetSectionAttribute(config, siteName, "/managedFiles", "system.webServer/handlers", "accessPolicy", accessPolicy);
                    SetSectionAttribute(config, siteName, "/images", "system.webServer/handlers", "accessPolicy", accessPolicy);
                    SetSectionAttribute(config, siteName, "/ActiveDirectory", "system.webServer/handlers", "accessPolicy", accessPolicy);

                    // This is the only write of all the edits above; nothing reaches
                    // applicationHost.config before this line.
                    serverManager.CommitChanges();
                }
                catch (Exception ex)
                {
                    // Any failure, including the helpers' ApplicationExceptions, is wrapped, so
                    // callers see one exception type with the original as InnerException.
                    throw new ApplicationException("Error thrown in: InitIIS()", ex);
                }
            }
        }
        #endregion

        #region Helper Routines

        /// <summary>
        /// Sets applicaion pool settings.
        /// </summary>
        /// <param name="manager">The IIS 7 servermanager instance.</param>
        /// <param name="poolName">Name of the application pool.</param>
        /// <param name="enable32BitAppOnWin64"></param>
        /// <param name="managedPipelineMode"></param>
        /// <param name="managedRuntimeVersion"></param>
        private static void SetApplicationPool(ServerManager manager, string poolName, bool enable32BitAppOnWin64, ManagedPipelineMode managedPipelineMode, string managedRuntimeVersion, ProcessModelIdentityType processModelIdentityType)
        {
            // The indexer returns null for an unknown pool name, which is turned into an
            // ApplicationException here.
            ApplicationPool pool = manager.ApplicationPools[poolName];
            if (pool == null)
                throw new ApplicationException(string.Format("Could not find application pool '{0}'.", poolName));
            Logger.Instance.LogEvent("Setting application pool: " + poolName);
            // These settings change the pool only in memory on the caller's ServerManager; they
            // are written when the caller commits.
            pool.Enable32BitAppOnWin64 = enable32BitAppOnWin64;
            Logger.Instance.LogEvent("  Enable32BitAppOnWin64: " + enable32BitAppOnWin64.ToString());
            pool.ManagedPipelineMode = managedPipelineMode;
            Logger.Instance.LogEvent("  ManagedPipelineMode: " + managedPipelineMode.ToString());
            pool.ManagedRuntimeVersion = managedRuntimeVersion;
            Logger.Instance.LogEvent("  ProcessModel: " + managedRuntimeVersion);
            pool.ProcessModel.IdentityType = processModelIdentityType;
            Logger.Instance.LogEvent("  ProcessModel: " + processModelIdentityType.ToString());
        }
        /// <summary>
        /// Sets defaults for a SectionGroup.Section's OverRideMode
        /// </summary>
        /// <param name="config">The Configuration to update.</param>
        /// <param name="sectionGroup">The "parent" SectionGroup for the section.</param>
        /// <param name="section">The "child" section.</param>
        /// <param name="value">The OverRideDefault value to be set.</param>
        private static void SetAllowOverRideDefault(Microsoft.Web.Administration.Configuration config, string sectionGroup, string section, string value)
        {
            Logger.Instance.LogEvent("Getting section group");

            // The lookup walks RootSectionGroup, then the named SectionGroup, then the named
            // SectionDefinition, and throws at the first level that is missing; SetupIIS passes
            // "system.webServer" then "httpErrors".
            SectionGroup sGroup = config.RootSectionGroup;

            if (sGroup == null)
                throw new ApplicationException("Unable to find RootSectionGroup");

            SectionGroup sGrp = sGroup.SectionGroups[sectionGroup];

            if (sGrp == null)
                throw new ApplicationException(string.Format("Unable to find section group {0}", sectionGroup));

            SectionDefinition sDef = sGrp.Sections[section];

            if (sDef == null)
                throw new ApplicationException(string.Format("Unable to find section group {0} / section {1}", sectionGroup, section));

            // OverrideModeDefault belongs to the section definition, so it applies to every
            // location that does not set its own overrideMode, not only the site being configured.
            sDef.OverrideModeDefault = value;
            Logger.Instance.LogEvent(string.Format("Set OverRideDefault for sectionGroup {0}, section {1} to {2}", sectionGroup, section, value));
        }

        /// <summary>
        /// Sets the specified attribute in the website's web.config file.
        /// </summary>
        /// <param name="config">The Configuration for this website.</param>
        /// <param name="siteName">The name of the website to be modified.</param>
        /// <param name="path">The websites VirtualDirectory</param>
        /// <param name="sectionName">The section of the web.config to be written to</param>
        /// <param name="attributeName">The settings name.</param>
        /// <param name="attributeValue">The settings value.</param>
        private static void SetSectionAttribute(Microsoft.Web.Administration.Configuration config, string siteName, string path, string sectionName, string attributeName, object attributeValue)
        {
            // A null child element name makes the other overload write the attribute on the
            // section itself.
            SetSectionAttribute(config, siteName, path, sectionName, attributeName, attributeValue, null);
        }

        /// <summary>
        /// Sets the specifed attribbute in the website's web.config file.
        /// </summary>
        /// <param name="config">Confuration for this website.</param>
        /// <param name="siteName">The name of the website to be changed.</param>
        /// <param name="path">The websites VirtualDirectory</param>
        /// <param name="sectionName"></param>
        /// <param name="attributeName"></param>
        /// <param name="attributeValue"></param>
        /// <param name="childElementName"></param>
        private static void SetSectionAttribute(Microsoft.Web.Administration.Configuration config, string siteName, string path, string sectionName, string attributeName, object attributeValue, string childElementName)
        {
            Logger.Instance.LogEvent("Getting Section " + sectionName);
            // The location path is plain concatenation, so path must be empty or start with '/';
            // for example, "MySite" + "/images" gives "MySite/images".
            ConfigurationSection section = config.GetSection(sectionName, siteName + path);
            if (section == null)
            {
                throw new ApplicationException(string.Format("Could not find Section '{2}', Site: {0}, Path: {1}", siteName, path, sectionName));
            }

            // A null or empty childElementName selects the section's own attribute; otherwise the
            // named child element, such as limits under system.webServer/asp, is used.
            if (!string.IsNullOrEmpty(childElementName))
            {
                ConfigurationElement childElement = section.ChildElements[childElementName];
                // The value object is assigned as given, so callers pass the type the schema
                // expects, such as an int for bufferingLimit and a TimeSpan for scriptTimeout.
                childElement.Attributes[attributeName].Value = attributeValue;
                Logger.Instance.LogEvent(string.Format("Setting path '{0}', section '{1}', attribute '{2}' to '{3}' for child element '{4}'", siteName + path, sectionName, attributeName, attributeValue, childElementName));
            }
            else
            {
                section.Attributes[attributeName].Value = attributeValue;
                Logger.Instance.LogEvent(string.Format("Setting path '{0}', section '{1}', attribute '{2}' to '{3}'.", siteName + path, sectionName, attributeName, attributeValue));
            }
        }

        /// <summary>
        /// Configures / Creates a virtual directory for the website if it hasn't been created already.
        /// </summary>
        /// <param name="serverManager">The IIS Server Manager instance.</param>
        /// <param name="siteName">Name of the website</param>
        /// <param name="physicalPath">The physical path to the virtual directory.</param>
        /// <param name="appName">The name of the virtual directory.</param>
        /// <param name="appPool">The name of the application pool</param>
        private static void ConfigureApplicationVirtualDir(ServerManager serverManager, string siteName, string physicalPath, string appName, string appPool)
        {
            // The site is looked up by name through the indexer; a missing site aborts before
            // anything is created.
            Site site = serverManager.Sites[siteName];
            if (site == null)
                throw new ApplicationException("Unable to read site from ServerManager.");

            // The application is created only when absent, then read back by name so the lines
            // below work on one object in both cases.
            Application app = site.Applications[appName];
            if (app == null)
            {
                site.Applications.Add(appName, physicalPath);
                app = site.Applications[appName];
            }
            // The pool and root virtual directory are set on every run, so an existing application
            // is moved to appPool and pointed at physicalPath.
            app.ApplicationPoolName = appPool;

            // "/" is the application's root virtual directory; it is added if absent, and
            // otherwise its physical path is overwritten.
            VirtualDirectory vDir = app.VirtualDirectories["/"];
            if (vDir == null)
            {
                app.VirtualDirectories.Add("/", physicalPath);
            }
            else
            {
                vDir.PhysicalPath = physicalPath;
            }

            //Start the Website if it is stopped.
            if (site.State == ObjectState.Stopped)
            {
                // Start is reached only when the site reports Stopped; other states are left
                // alone.
                site.Start();
            }
        }

        /// <summary>
        /// Adds MimeTypes to websites web.config file.
        /// </summary>
        /// <param name="config">The web.config file currently being processed.</param>
        /// <param name="siteName">The site name</param>
        /// <param name="path"></param>
        /// <param name="mimeType"></param>
        private static void AddMimeTypeElements(Microsoft.Web.Administration.Configuration config, string siteName, string path, List<IISSettings.MimeType> mimeType)
        {
            // The staticContent section is fetched at siteName + path, so each call scopes its
            // MIME maps to one folder, such as "/install/GetFiles".
            Logger.Instance.LogEvent("Getting MimeTypes Section");
            ConfigurationSection mimeTypesSection = config.GetSection("system.webServer/staticContent", siteName + path);
            if (mimeTypesSection == null)
                throw new ApplicationException(string.Format("Could not find 'system.webServer/staticContent', Site: {0}, Path: {1}", siteName, path));
            
            Logger.Instance.LogEvent("Getting MimeTypes Collection.");
            // GetCollection returns the section's default collection, which holds the mimeMap
            // entries that each MimeType is merged into.
            ConfigurationElementCollection staticContentCollection = mimeTypesSection.GetCollection();
            if (staticContentCollection == null)
                throw new ApplicationException("Could not find mimeTypesSection.");

            
            Logger.Instance.LogEvent(string.Format("Adding system.webServer/staticContent to Site: {0}, Path: {1}.", siteName, path));
            

            // Entries are applied in list order; if one list holds the same extension twice, only
            // the last survives, because each entry replaces an earlier match.
            foreach (IISSettings.MimeType mt in mimeType)
            {
                AddMimeTypeElement(staticContentCollection, mt);
            }
            Logger.Instance.LogEvent(string.Format("Added system.webServer/staticContent to Site: {0}, Path: {1}.", siteName, path));
        }

        /// <summary>
        /// Adds a specific MimeType to the ApplicationHost.Config, replacing an existing one for the same extension.
        /// </summary>
        /// <param name="mimeTypeElementCollection">the collection of MimReferences to check against.</param>
        /// <param name="mt">The MimeType being checked.</param>
        private static void AddMimeTypeElement(ConfigurationElementCollection mimeTypeElementCollection, IISSettings.MimeType mt)
        {
            // Matches are collected first and removed after the loop, so the collection is not
            // changed while it is being enumerated.
            List<ConfigurationElement> itemsToRemove = new List<ConfigurationElement>();
            foreach (ConfigurationElement item in mimeTypeElementCollection)
            {
                // An element whose fileExtension is null is skipped; the comparison ignores case,
                // so ".XPI" matches ".xpi".
                string ext = (string)item.Attributes["fileExtension"].Value;
                if (ext != null)
                {
                    if (ext.Equals(mt.FileExtension, StringComparison.InvariantCultureIgnoreCase))
                    {
                        itemsToRemove.Add(item);
                        // The loop stops at the first match, so each call removes at most one
                        // existing mimeMap; any further duplicates stay.
                        break;
                    }
                }
            }
            foreach (ConfigurationElement item in itemsToRemove)
            {
                mimeTypeElementCollection.Remove(item);
            }


            // A new mimeMap element is always added, whether or not an old one was removed.
            ConfigurationElement element = mimeTypeElementCollection.CreateElement("mimeMap");
            element.Attributes["fileExtension"].Value = mt.FileExtension;
            element.Attributes["mimeType"].Value = mt.MimeTypeValue;
            mimeTypeElementCollection.Add(element);
            Logger.Instance.LogEvent(string.Format("Added MimeType for extension {0} mimeType {1}.", mt.FileExtension, mt.MimeTypeValue));
        }

        /// <summary>
        /// Adds handlers for webpages to websites web.config file.
        /// </summary>
        /// <param name="config">The configuration for this website.</param>
        /// <param name="siteName">The name of the website.</param>
        /// <param name="path">website virtual directory.</param>
        /// <param name="handlerMap">The list of handlerMaps to be appended to this website.</param>
        private static void AddHandlerMappingElements(Microsoft.Web.Administration.Configuration config, string siteName, string path, List<IISSettings.HandlerMapping> handlerMap, string accessPolicy)
        {
            Logger.Instance.LogEvent("Getting the Handlers Section for website: " + siteName);
            // Handlers are read at siteName + path, for example "/cgi-bin" for CGI-Exec, so the
            // new mappings apply at and under that location.
            ConfigurationSection handlersSection = config.GetSection(@"system.webServer/handlers", siteName + path);
            if (handlersSection == null)
                throw new ApplicationException("Could not find system.webServer/handlers");

            Logger.Instance.LogEvent("Getting the handler mapping collection for site: " + siteName + path);
            ConfigurationElementCollection handlerMappingsCollection = handlersSection.GetCollection();
            if (handlerMappingsCollection == null)
                throw new ApplicationException("Could not find the handlerMappingsCollection.");

            Logger.Instance.LogEvent("Adding Page Handlers to Web Site: " + siteName + path);
            // Each mapping is merged by name, in list order.
            foreach (IISSettings.HandlerMapping hm in handlerMap)
            {
                AddHandlerMappingElement(handlerMappingsCollection, hm);
            }

            Logger.Instance.LogEvent("Added Handlers Collection.");
        }

        /// <summary>
        /// Adds a handler to the System.webserver.Handlers webconfig.
        /// </summary>
        /// <param name="handlerMappingsCollection"></param>
        /// <param name="hm"></param>
        private static void AddHandlerMappingElement(ConfigurationElementCollection handlerMappingsCollection, IISSettings.HandlerMapping hm)
        {
            // Uses the same replace-then-add scheme as AddMimeTypeElement, keyed on the handler
            // name instead of the file extension.
            List<ConfigurationElement> itemsToRemove = new List<ConfigurationElement>();
            foreach (ConfigurationElement item in handlerMappingsCollection)
            {
                string name = (string)item.Attributes["name"].Value;
                if (name != null)
                {
                    // The comparison ignores case, so "sqlfilehandler" matches SqlFileHandler;
                    // only the first match is removed before the break.
                    if (hm.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        itemsToRemove.Add(item);
                        break;
                    }
                }
            }
            foreach (ConfigurationElement item in itemsToRemove)
            {
                handlerMappingsCollection.Remove(item);
            }


            ConfigurationElement element = handlerMappingsCollection.CreateElement("add");

            // Name, path, verb, modules and resourceType are always written; the five optional
            // attributes below are written only when non-empty, otherwise the schema defaults
            // apply.
            element.Attributes["name"].Value = hm.Name;
            element.Attributes["path"].Value = hm.Path;
            element.Attributes["verb"].Value = hm.Verb;
            element.Attributes["modules"].Value = hm.Modules;
            element.Attributes["resourceType"].Value = hm.ResourceType;
            if (!string.IsNullOrEmpty(hm.ScriptProcessor))
                element.Attributes["scriptProcessor"].Value = hm.ScriptProcessor;
            if (!string.IsNullOrEmpty(hm.RequireAccess))
                element.Attributes["requireAccess"].Value = hm.RequireAccess;
            if (!string.IsNullOrEmpty(hm.AllowPathInfo))
                element.Attributes["allowPathInfo"].Value = hm.AllowPathInfo;
            if (!string.IsNullOrEmpty(hm.PreCondition))
                element.Attributes["preCondition"].Value = hm.PreCondition;
            if (!string.IsNullOrEmpty(hm.ResponseBufferLimit))
                element.Attributes["responseBufferLimit"].Value = hm.ResponseBufferLimit;

            // Because any old entry with the same name was removed first, the mapping ends up with
            // exactly the values from hm.
            handlerMappingsCollection.Add(element);
            Logger.Instance.LogEvent(string.Format("Added handler {0} for {1}.", hm.Name, hm.Path));
        }

        /// <summary>
        /// Adds error pages to websites web.config file.
        /// </summary>
        /// <param name="siteName">The name of the website.</param>
        private static void AddErrorElements(Microsoft.Web.Administration.Configuration config, string siteName, string path, List<IISSettings.ErrorPage> errorPages)
        {
            Logger.Instance.LogEvent("Getting the Error Handlers Section for Web Site: " + siteName);
            // The httpErrors section is read at siteName + path; SetupIIS sets its server-wide
            // override default to Allow before calling this.
            ConfigurationSection httpErrorsSection = config.GetSection("system.webServer/httpErrors", siteName + path);
            if (httpErrorsSection == null)
                throw new ApplicationException("Could not find httpErrors Section.");

            Logger.Instance.LogEvent("Getting the httpErrorsCollection for website: " + siteName + path);
            ConfigurationElementCollection httpErrorsCollection = httpErrorsSection.GetCollection();
            if (httpErrorsCollection == null)
                throw new ApplicationException("Could not find the httpErrorsCollection.");

            Logger.Instance.LogEvent("Adding to httpErrors Collection");
            foreach (IISSettings.ErrorPage errorPage in errorPages)
            {
                AddErrorElement(httpErrorsCollection, errorPage);
            }
            Logger.Instance.LogEvent("Added to httpErrors Collection.");
        }

        /// <summary>
        /// Add an error page to the given website.
        /// </summary>
        /// <param name="httpErrorsCollection">This site's httpErrorsCollection.</param>
        /// <param name="errorPage">The error page to add.</param>
        private static void AddErrorElement(ConfigurationElementCollection httpErrorsCollection, IISSettings.ErrorPage errorPage)
        {
            // When the collection does not allow both add and remove, the error page is skipped
            // with no exception and no log line.
            if (httpErrorsCollection.AllowsAdd && httpErrorsCollection.AllowsRemove)
            {
                List<ConfigurationElement> itemsToRemove = new List<ConfigurationElement>();
                foreach (ConfigurationElement item in httpErrorsCollection)
                {
                    int statusCode = 0;
                    // Each existing entry's statusCode and subStatusCode are read through ToString
                    // and parsed. An entry matches only when both codes parse and equal the new
                    // page's codes, such as 500 and 100.
                    if(int.TryParse(item.Attributes["statusCode"].Value.ToString(), out statusCode))
                    {
                        if (statusCode == errorPage.StatusCode)
                        {
                            int subStatusCode = 0;
                            if (int.TryParse(item.Attributes["subStatusCode"].Value.ToString(), out subStatusCode))
                            {
                                if (subStatusCode == errorPage.SubStatusCode)
                                {
                                    itemsToRemove.Add(item);
                                    // Only the first entry with the same status and sub-status
                                    // pair is removed.
                                    break;
                                }
                            }
                                                
                        }
                    }
                }
                foreach (ConfigurationElement item in itemsToRemove)
                {
                    httpErrorsCollection.Remove(item);
                }
                
                ConfigurationElement element = httpErrorsCollection.CreateElement("error");
                // The ConfigurationElement indexer sets attribute values directly; the int codes
                // and the string path, prefix and responseMode are stored as given.
                element["statusCode"] = errorPage.StatusCode;
                element["subStatusCode"] = errorPage.SubStatusCode;
                element["prefixLanguageFilePath"] = errorPage.PrefixLanguageFilePath;
                element["path"] = errorPage.Path;
                element["responseMode"] = errorPage.ResponseMode;
                httpErrorsCollection.Add(element);
                Logger.Instance.LogEvent(string.Format("Added {0} for {1}.{2}.", errorPage.Path, errorPage.StatusCode, errorPage.SubStatusCode));
            }
        }


        private static void AddCgiRestrictionElements(Microsoft.Web.Administration.Configuration config, string siteName, string path, List<IISSettings.CgiRestriction> cgiRestrictions)
        {
            Logger.Instance.LogEvent("Getting the isapiCgiRestrictions for hostConfig.");
            // The section is requested at path only; SetupIIS passes an empty string, which
            // addresses the server-level isapiCgiRestriction list.
            ConfigurationSection isapiCgiRestriction = config.GetSection(@"system.webServer/security/isapiCgiRestriction", path);
            if (isapiCgiRestriction == null)
                throw new ApplicationException("You must run the with Administrative Rights. Right click on the EXE and 'Run as Administrator'");
            if (isapiCgiRestriction == null)
                throw new ApplicationException("Unable to get isapiCgiRestrictionSection");

            Logger.Instance.LogEvent("Getting the isapiCgiRestrictionSection Collection.");
            ConfigurationElementCollection isapiCgiRestrictionCollection = isapiCgiRestriction.GetCollection();
            if (isapiCgiRestrictionCollection == null)
                throw new ApplicationException("Unable to get isapiCgiRestrictionCollection");

            // Restrictions are merged one at a time, each keyed by its full path.
            foreach (IISSettings.CgiRestriction restriction in cgiRestrictions)
            {
                AddCgiRestriction(isapiCgiRestrictionCollection, restriction);
            }
        }

        private static void AddCgiRestriction(ConfigurationElementCollection isapiCgiRestrictionCollection, IISSettings.CgiRestriction restriction)
        {
            List<ConfigurationElement> itemsToRemove = new List<ConfigurationElement>();
            foreach (ConfigurationElement item in isapiCgiRestrictionCollection)
            {
                // The whole path is compared ignoring case, so C:\Web\cgi-bin\X.exe and
                // c:\web\cgi-bin\x.exe count as the same entry; the first match is replaced.
                string path = item.Attributes["path"].Value.ToString();
                if (path.Equals(restriction.FullPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    itemsToRemove.Add(item);
                    break;
                }
            }
            foreach (ConfigurationElement item in itemsToRemove)
            {
                isapiCgiRestrictionCollection.Remove(item);
            }           
             
            // The new add element takes its path, allowed flag, groupId and description from the
            // restriction object.
            ConfigurationElement element = isapiCgiRestrictionCollection.CreateElement("add");
            element["path"] = restriction.FullPath;
            element["allowed"] = restriction.Allowed;
            element["groupId"] = restriction.GroupId;
            element["description"] = restriction.Description;
            isapiCgiRestrictionCollection.Add(element);
            Logger.Instance.LogEvent(string.Format("Added cgiRestriction {0} for {1}.", restriction.FullPath, restriction.Description));
        }


        /// <summary>
        /// Writes all the section groups (and their sections) in the passed group to ehe event log.
        /// </summary>
        /// <param name="sectionGroup">SectionGroup to be processed.</param>
        internal static void WriteSections(SectionGroup sectionGroup)
        {
            // depth rises before the indent is built. A top-level call from depth 0 indents its
            // group name by 2 spaces and its sections by 4, and a child group gets 4 and 6.
            depth += 1;
            string tab = new string(' ', depth * 2);

            Logger.Instance.LogEvent(string.Format("{0}SectionGroup: {1}", tab, sectionGroup.Name));

            // Sections and child groups are each sorted by name, so the log order does not depend
            // on their order in the configuration.
            var sortedSections = from sec in sectionGroup.Sections
                                 orderby sec.Name
                                 select sec;

            foreach (SectionDefinition sec in sortedSections)
                Logger.Instance.LogEvent(string.Format("{3}  Section: Name: {0}, AllowDef: {1}, AllowLocation: {2}", sec.Name, sec.AllowDefinition, sec.AllowLocation, tab));

            var sGroups = from sGroup in sectionGroup.SectionGroups
                          orderby sGroup.Name
                          select sGroup;

            // Recursion is depth-first: each child group and all of its descendants are logged
            // before the next sibling.
            foreach (SectionGroup sGrp in sGroups)
                WriteSections(sGrp);

            // Restoring depth on return keeps sibling groups at the same indentation.
            depth -= 1;
        }

        /// <summary>
        /// Writes root level location paths to the event log.  
        /// </summary>
        internal static void WriteLocationPaths(Microsoft.Web.Administration.Configuration config)
        {
            // GetLocationPaths returns the location paths present in this configuration; each one
            // is logged on its own line.
            string [] locationPaths = config.GetLocationPaths();

            foreach (string path in locationPaths)
            {
                Logger.Instance.LogEvent(string.Format("LocationPath: {0}", path));
            }
        }
        #endregion
    }
}
