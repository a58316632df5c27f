/*
 * Checks IISManagement against a copy of applicationHost.config that Machine.Fresh prepares for
 * each test, and reads the results back with XPath through Machine.Select and Machine.Value. Each
 * test first calls Machine.Fresh, so the registry values, the web root and the config file come
 * only from that call. The tests cover a first IISInit, a second run over its own output, a
 * missing KLC folder or web root, an older or absent IIS version in the registry, and site lookups
 * by name. Return code 0 means success and negative codes mean failure.
 */
using System.IO;
using System.Linq;
using KInstallNet.Common;
using KInstallNet.IIS;
using Microsoft.Web.Administration;
using Xunit;

namespace KInstallNet.Tests
{
    public class IisTests
    {
        const string Site = "location[@path='Default Web Site']/system.webServer/";
        /// <summary>
        /// Matches mime maps in any location whose path starts with the site's KLC/resources
        /// folder, whatever sub-path holds them; it is used both to expect three entries and to
        /// expect none.
        /// </summary>
        const string Klc = "location[starts-with(@path, 'Default Web Site/KLC/resources/')]/system.webServer/staticContent/mimeMap";

        [Fact]
        public void IISInit_SetsUpTheVsaSiteInAFreshApplicationHostConfig()
        {
            Machine.Fresh();
            // IISInit returns 0 on success; every assert below reads the file it saved.
            Assert.Equal(0, new IISManagement().IISInit());

            Assert.Equal("Allow", Machine.Value("configSections/sectionGroup[@name='system.webServer']/section[@name='httpErrors']/@overrideModeDefault"));
            var pool = Machine.Select("system.applicationHost/applicationPools/add[@name='DefaultAppPool']").Single();
            // The four pool settings are compared as one array in this order; identityType is read
            // from the processModel child element, not from the pool element.
            Assert.Equal(new[] { "true", "Classic", "v2.0", "NetworkService" }, new[] { (string)pool.Attribute("enable32BitAppOnWin64"),
                (string)pool.Attribute("managedPipelineMode"), (string)pool.Attribute("managedRuntimeVersion"), (string)pool.Element("processModel").Attribute("identityType") });
            // Only allowed restrictions are collected, in document order, and they must be exactly
            // these three files under WebRoot.
            Assert.Equal(new[] { "cgi-bin\\KExecCmd.exe", "cgi-bin\\KUpload.dll", "install\\IISinit.exe" }.Select(p => Path.Combine(Machine.WebRoot, p)),
                Machine.Select("system.webServer/security/isapiCgiRestriction/add[@allowed='true']").Select(e => (string)e.Attribute("path")));
            // A 500.100 error must be handled by executing the ASP error-logging page as a URL.
            Assert.Equal("/Errors/logAspError.asp", Machine.Value(Site + "httpErrors/error[@statusCode='500'][@subStatusCode='100'][@responseMode='ExecuteURL']/@path"));
            // the site's handlers: IIS's own still there, the VSA's added
            Assert.Equal(new[] { "CGI-exe", "StaticFile", "SSINC-htm", "SSINC-html", "SSINC-stm", "SSINC-shtm", "SSINC-shtml", "KRails", "IncludeFileHandler", "TxtFileHandler", "SqlFileHandler", "TblFileHandler" },
                Machine.Select(Site + "handlers/add").Select(e => (string)e.Attribute("name")));
            // Reads the verb of the last SSINC handler named in the list above.
            Assert.Equal("*", Machine.Value(Site + "handlers/add[@name='SSINC-shtml']/@verb"));
            // The CGI-Exec handler belongs to the cgi-bin location, not the site, and requires
            // Execute access there.
            Assert.Equal("Execute", Machine.Value("location[@path='Default Web Site/cgi-bin']/system.webServer/handlers/add[@name='CGI-Exec']/@requireAccess"));
            // Present because Fresh creates WebRoot/KLC by default; the order of the three
            // extensions is checked too.
            Assert.Equal(new[] { ".xpi", ".dmg", ".crx" }, Machine.Select(Klc).Select(e => (string)e.Attribute("fileExtension")));
            Assert.Equal("text/plain", Machine.Value("location[@path='Default Web Site/install/GetFiles']/system.webServer/staticContent/mimeMap[@fileExtension='.*']/@mimeType"));
            // The ActiveDirectory application must run in DefaultAppPool, and its root virtual
            // directory must point at WebRoot/ActiveDirectory.
            Assert.Equal(Path.Combine(Machine.WebRoot, "ActiveDirectory"), Machine.Value("system.applicationHost/sites/site/application[@path='/ActiveDirectory'][@applicationPool='DefaultAppPool']/virtualDirectory[@path='/']/@physicalPath"));
            Assert.Equal("true", Machine.Value("system.applicationHost/sites/site/@serverAutoStart"));
            // bufferingLimit 8388608 is 8 × 1024 × 1024; scriptTimeout uses hh:mm:ss, so 00:03:00
            // is three minutes.
            Assert.Equal(new[] { "true", "true", "8388608", "00:03:00", "false" }, new[] { Machine.Value(Site + "asp/@bufferingOn"), Machine.Value(Site + "asp/@enableParentPaths"),
                Machine.Value(Site + "asp/limits/@bufferingLimit"), Machine.Value(Site + "asp/limits/@scriptTimeout"), Machine.Value(Site + "validation/@validateIntegratedModeConfiguration") });
            // Each of the five locations must carry exactly this policy string, including its
            // order and spacing.
            foreach (string path in new[] { "Default Web Site", "Default Web Site/Install", "Default Web Site/managedFiles", "Default Web Site/images", "Default Web Site/ActiveDirectory" })
                Assert.Equal("Script, Write, Read", Machine.Value("location[@path='" + path + "']/system.webServer/handlers/@accessPolicy"));
        }

        [Fact]
        public void IISInit_RunAgain_ReplacesItsOwnEntries()
        {
            Machine.Fresh();
            Assert.Equal(0, new IISManagement().IISInit());
            // The whole file text is kept so that the second run can be compared with the first as
            // text, not only entry by entry.
            string first = File.ReadAllText(Machine.AppHost);
            Assert.Equal(0, new IISManagement().IISInit());
            Assert.Equal(first, File.ReadAllText(Machine.AppHost));
            // If the second run appended this error entry instead of replacing it, there would be
            // two.
            Assert.Single(Machine.Select(Site + "httpErrors/error[@statusCode='500'][@subStatusCode='100']"));
        }

        [Fact]
        public void IISInit_WithoutKlcInTheWebRoot_AddsNoKlcMimeTypes()
        {
            // klc: false leaves WebRoot without its KLC folder.
            Machine.Fresh(klc: false);
            Assert.Equal(0, new IISManagement().IISInit());
            Assert.Empty(Machine.Select(Klc));
        }

        [Fact]
        public void IISInit_WithoutAWebRoot_FailsAndChangesNothing()
        {
            // With no WebRootDir value in the registry, IISInit must return -1 and leave the file
            // text exactly as it was copied.
            Machine.Fresh(webRoot: false);
            string fresh = File.ReadAllText(Machine.AppHost);
            Assert.Equal(-1, new IISManagement().IISInit());
            Assert.Equal(fresh, File.ReadAllText(Machine.AppHost));
        }

        [Fact]
        public void SetMaxRequestEntityAllowed_WritesTheSitesAspLimit()
        {
            Machine.Fresh();
            // Returns 0 and writes the limit into the asp section of the named site's location.
            Assert.Equal(0, new IISManagement().SetMaxRequestEntityAllowed("Default Web Site", 200000000));
            Assert.Equal("200000000", Machine.Value(Site + "asp/limits/@maxRequestEntityAllowed"));
        }

        // IIS 6 goes through WMI, which Mono does not implement; no IIS: IIS 6's SetupIIS is not written
        [Theory]
        [InlineData(6, -1, -1)]
        [InlineData(0, -1, -3)]
        public void OlderOrNoIis_TakesTheIis6Path(int iisMajor, int init, int maxRequest)
        {
            // 6 stores MajorVersion 6 in the IIS key; 0 creates no IIS key at all.
            Machine.Fresh(iisMajor);
            string fresh = File.ReadAllText(Machine.AppHost);
            // For IIS 6 both calls return -1; with no IIS, IISInit returns -1 and
            // SetMaxRequestEntityAllowed returns -3. In both cases the config file stays
            // unchanged.
            Assert.Equal(init, new IISManagement().IISInit());
            Assert.Equal(maxRequest, new IISManagement().SetMaxRequestEntityAllowed("Default Web Site", 200000000));
            Assert.Equal(fresh, File.ReadAllText(Machine.AppHost));
        }

        [Fact]
        public void SiteQueries_ReadTheSite()
        {
            Machine.Fresh();
            // The constructor that takes a site name binds the following queries to that site.
            IISManagement iis = new IISManagement("Default Web Site");
            string pool;
            Assert.Equal(0, iis.GetApplicationPoolName(out pool));
            Assert.Equal("DefaultAppPool", pool);
            // The fresh config gives Default Web Site the id 1.
            Assert.Equal(1, iis.SiteId);
            // kSetWWWRoot rewrites the physicalPath of the root virtual directory of the site's
            // root application.
            Assert.Equal(0, iis.kSetWWWRoot(Machine.WebRoot));
            Assert.Equal(Machine.WebRoot, Machine.Value("system.applicationHost/sites/site/application[@path='/']/virtualDirectory[@path='/']/@physicalPath"));
        }

        [Fact]
        public void SiteQueries_UnknownSite()
        {
            Machine.Fresh();
            string fresh = File.ReadAllText(Machine.AppHost);
            IISManagement iis = new IISManagement("No Such Site");
            string pool;
            // An unknown site gives -2 from the pool lookup, SiteId 0 and -1 from kSetWWWRoot, and
            // the file is not written.
            Assert.Equal(-2, iis.GetApplicationPoolName(out pool));
            Assert.Equal(0, iis.SiteId);
            Assert.Equal(-1, iis.kSetWWWRoot(Machine.WebRoot));
            Assert.Equal(fresh, File.ReadAllText(Machine.AppHost));
        }

        [Fact]
        public void Dumps_LogTheSectionsAndLocationPaths()
        {
            Machine.Fresh();
            Assert.Equal(0, new IISManagement().IISInit());
            // Reads the configuration through the ServerManager that IISManagement exposes;
            // IISInit runs first so that the install/Recovery location exists.
            Configuration config = new IISManagement().ManagedServerManager.GetApplicationHostConfiguration();
            IIS7.WriteSections(config.RootSectionGroup);
            IIS7.WriteLocationPaths(config);
            // Logger.Instance writes to the single log file that Machine's static constructor sets
            // for the whole run, so these checks only look for lines anywhere in it.
            string log = File.ReadAllText(Logger.Instance.LogFile);
            Assert.Contains("SectionGroup: security", log);
            Assert.Contains("Section: Name: isapiCgiRestriction, AllowDef: AppHostOnly, AllowLocation: true", log);
            Assert.Contains("LocationPath: Default Web Site/install/Recovery", log);
        }
    }
}
