// KInstallNet example: runs the installer library's jobs the way an installer would, on this machine's stand-ins.
// Usage: mono KInstallNet.Example.exe ["<SQL Server connection string>"] [work folder]
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using KInstallNet.Common;
using KInstallNet.IIS;

namespace KInstallNet.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Both arguments are optional: without a connection string the SQL section is skipped,
            // and the work folder defaults to a folder under the temp path.
            string connectionString = args.Length > 0 ? args[0] : null;
            string work = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "kinstallnet-example");
            // The work folder from an earlier run is deleted, so every run starts from the same
            // empty folder.
            if (Directory.Exists(work))
                Directory.Delete(work, true);
            Directory.CreateDirectory(work);

            // The machine: Mono's file-backed registry in the work folder, IIS 10 with a fresh applicationHost.config, the VSA web root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(work, "registry"));
            // The configuration is copied from the program's own folder into the work folder, so
            // the IIS calls below change only the copy.
            string appHost = Path.Combine(work, "applicationHost.config");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applicationHost.config"), appHost);
            // The environment variable points at that copy.
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", appHost);
            // CreateSubKey opens the key, or creates it if it does not exist, so this works on the
            // first run and on later ones.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SystemInfo.iisKey))
                key.SetValue("MajorVersion", 10);
            // The web root is created with a KLC subfolder, and its path is stored under the
            // licence key root as WebRootDir.
            string webRoot = Path.Combine(work, "WebPages");
            Directory.CreateDirectory(Path.Combine(webRoot, "KLC"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LicenseCode.keyRoot))
                key.SetValue("WebRootDir", webRoot);
            // The log file goes into the work folder, so deleting the folder also removes it.
            Logger.Instance.LogFile = Path.Combine(work, "KInstallNet.log");

            Console.WriteLine("== IIS set-up in " + appHost);
            // The first instance sets up the site, then raises the request limit to 200000000 for
            // the site it reports in SiteName.
            IISManagement iis = new IISManagement();
            Console.WriteLine("IISInit() = " + iis.IISInit());
            Console.WriteLine("SetMaxRequestEntityAllowed() = " + iis.SetMaxRequestEntityAllowed(iis.SiteName, 200000000));

            Console.WriteLine("== read back");
            // A second instance, opened by site name, reads back the site id and the application
            // pool.
            IISManagement site = new IISManagement("Default Web Site");
            string pool;
            site.GetApplicationPoolName(out pool);
            Console.WriteLine("SiteId = {0}, application pool = {1}", site.SiteId, pool);
            IIS7.WriteLocationPaths(site.ManagedServerManager.GetApplicationHostConfiguration());
            XMLHelper xml = new XMLHelper(appHost);
            // Each XPath reads one setting from the copied configuration file: the pool's pipeline
            // mode, a virtual directory, the request limit set above, a custom 500.100 error page
            // and an ISAPI/CGI restriction entry.
            foreach (string xPath in new[] {
                "system.applicationHost/applicationPools/add[@name='DefaultAppPool']/@managedPipelineMode",
                "system.applicationHost/sites/site/application[@path='/ActiveDirectory']/virtualDirectory/@physicalPath",
                "location[@path='Default Web Site']/system.webServer/asp/limits/@maxRequestEntityAllowed",
                "location[@path='Default Web Site']/system.webServer/httpErrors/error[@statusCode='500'][@subStatusCode='100']/@path",
                "system.webServer/security/isapiCgiRestriction/add[@description='Pridavex VSA']/@path" })
                Console.WriteLine("{0}\n    = {1}", xPath, xml.GetXmlValue(xPath));

            Console.WriteLine("== SQL");
            if (string.IsNullOrEmpty(connectionString))
                Console.WriteLine("(no connection string given: skipped)");
            else
            {
                SqlMethods sql = SqlMethods.Instance;
                // SqlConnectionStringBuilder parses the argument at this point and throws
                // ArgumentException if it is malformed, before any SQL runs.
                sql.ConnStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
                string sqlFile = Path.Combine(work, "kinstall.sql");
                // The script creates the table and inserts row 1, and ExecuteSql then adds row 2,
                // so the count printed below should be 2.
                File.WriteAllText(sqlFile, "CREATE TABLE kinstallExample (id int NOT NULL, name varchar(50) NULL);\nINSERT INTO kinstallExample (id, name) VALUES (1, 'KInstallNet');\n");
                sql.ExecuteSqlFile(sqlFile);
                sql.ExecuteSql("INSERT INTO kinstallExample (id, name) VALUES (2, 'example')");
                Console.WriteLine("ExecuteSqlFile + ExecuteSql: rows = " + sql.GetSqlValue("SELECT COUNT(*) FROM kinstallExample"));
                Console.WriteLine("name of row 1 = " + sql.GetSqlValue("SELECT name FROM kinstallExample WHERE id = 1"));
            }

            Console.WriteLine("== licence code (form check only; these made-up codes are refused)");
            // Apart from the first, which has no dash groups, and the last, which is lower case,
            // each sample matches the others except that one group is a character shorter.
            foreach (string code in new[] { "NOT-A-CODE", "ABC12-123-12345-123456-123456", "ABC123-12-12345-123456-123456",
                "ABC123-123-1234-123456-123456", "ABC123-123-12345-12345-123456", "ABC123-123-12345-123456-12345", "abc123-123-12345-123456-123456" })
                Console.WriteLine("Validate({0}) = {1}", code, LicenseCode.Validate(code));
            // A refused code is written to the registry anyway, and RegistryGet shows what was
            // stored.
            LicenseCode.RegistrySet("NOT-A-CODE");
            Console.WriteLine("RegistrySet(\"NOT-A-CODE\"); RegistryGet() = " + LicenseCode.RegistryGet());

            Console.WriteLine("== StringEx");
            // The byte array holds 16 bytes (11 letters, the NUL and 4 more), so converting offset
            // 0 with length 16 hands the whole buffer to the call, including the text after the
            // NUL.
            Console.WriteLine(Encoding.ASCII.GetBytes("KInstallNet\0rest").AsciiBytesToString(0, 16) + " / " + "KLC\0x".ToCharArray().CharsToString());
            return 0;
        }
    }
}
