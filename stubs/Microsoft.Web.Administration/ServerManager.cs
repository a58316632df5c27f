// Stand-in for Microsoft.Web.Administration's ServerManager, application pools and sites (IIS 7+ configuration API,
// not served here): only the members KInstallNet calls. It reads and writes the applicationHost.config file named by
// the environment variable IIS_APPLICATIONHOST_CONFIG (system.applicationHost/applicationPools and sites).
// There is no web server behind it: a site's run state is its serverAutoStart attribute.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode { Classic }
    public enum ProcessModelIdentityType { NetworkService }
    public enum ObjectState { Started, Stopped }

    public class ServerManager : IDisposable
    {
        public const string ConfigPathVariable = "IIS_APPLICATIONHOST_CONFIG";
        private Configuration config;

        public Configuration GetApplicationHostConfiguration()
        {
            if (config == null)
            {
                string path = Environment.GetEnvironmentVariable(ConfigPathVariable);
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    throw new FileNotFoundException("No applicationHost.config: set " + ConfigPathVariable + " to its path.", path);
                config = new Configuration(path, XDocument.Load(path));
            }
            return config;
        }

        public void CommitChanges()
        {
            Configuration c = GetApplicationHostConfiguration();
            c.Document.Save(c.FilePath);
        }

        public ApplicationPoolCollection ApplicationPools { get { return new ApplicationPoolCollection(Host("applicationPools")); } }

        public SiteCollection Sites { get { return new SiteCollection(Host("sites")); } }

        public void Dispose() { }

        private XElement Host(string name)
        {
            return GetApplicationHostConfiguration().Find("", new[] { "system.applicationHost", name }, true);
        }

        internal static XElement Named(XElement parent, string element, string attribute, string value)
        {
            return parent.Elements(element).FirstOrDefault(e => string.Equals((string)e.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ApplicationPoolCollection
    {
        private readonly XElement node;
        internal ApplicationPoolCollection(XElement node) { this.node = node; }
        public ApplicationPool this[string name]
        {
            get { XElement e = ServerManager.Named(node, "add", "name", name); return e == null ? null : new ApplicationPool(e); }
        }
    }

    public class ApplicationPool
    {
        private readonly XElement node;
        internal ApplicationPool(XElement node) { this.node = node; }
        public bool Enable32BitAppOnWin64 { set { node.SetAttributeValue("enable32BitAppOnWin64", value ? "true" : "false"); } }
        public ManagedPipelineMode ManagedPipelineMode { set { node.SetAttributeValue("managedPipelineMode", value.ToString()); } }
        public string ManagedRuntimeVersion { set { node.SetAttributeValue("managedRuntimeVersion", value); } }
        public ApplicationPoolProcessModel ProcessModel { get { return new ApplicationPoolProcessModel(node); } }
    }

    public class ApplicationPoolProcessModel
    {
        private readonly XElement pool;
        internal ApplicationPoolProcessModel(XElement pool) { this.pool = pool; }
        public ProcessModelIdentityType IdentityType
        {
            set
            {
                XElement e = pool.Element("processModel");
                if (e == null) pool.Add(e = new XElement("processModel"));
                e.SetAttributeValue("identityType", value.ToString());
            }
        }
    }

    public class SiteCollection
    {
        private readonly XElement node;
        internal SiteCollection(XElement node) { this.node = node; }
        public Site this[string name]
        {
            get { XElement e = ServerManager.Named(node, "site", "name", name); return e == null ? null : new Site(e); }
        }
    }

    public class Site
    {
        private readonly XElement node;
        internal Site(XElement node) { this.node = node; }
        public long Id { get { return (long)node.Attribute("id"); } }
        public ApplicationCollection Applications { get { return new ApplicationCollection(node); } }
        public ObjectState State { get { return (string)node.Attribute("serverAutoStart") == "false" ? ObjectState.Stopped : ObjectState.Started; } }
        public ObjectState Start()
        {
            // This only sets the attribute, which reaches the file at CommitChanges. The real
            // Start starts the site at once and returns its runtime state.
            node.SetAttributeValue("serverAutoStart", "true");
            return ObjectState.Started;
        }
    }

    public class ApplicationCollection
    {
        private readonly XElement site;
        internal ApplicationCollection(XElement site) { this.site = site; }
        public int Count { get { return site.Elements("application").Count(); } }
        public Application this[int index] { get { return new Application(site.Elements("application").ElementAt(index)); } }
        public Application this[string path]
        {
            get { XElement e = ServerManager.Named(site, "application", "path", path); return e == null ? null : new Application(e); }
        }
        public Application Add(string path, string physicalPath)
        {
            // Neither this Add nor VirtualDirectoryCollection.Add checks for an existing entry
            // with the same path. The real API fails on such a duplicate.
            XElement e = new XElement("application", new XAttribute("path", path));
            XElement last = site.Elements("application").LastOrDefault();
            if (last != null) last.AddAfterSelf(e); else site.AddFirst(e);
            new VirtualDirectoryCollection(e).Add("/", physicalPath);
            return new Application(e);
        }
    }

    public class Application
    {
        private readonly XElement node;
        internal Application(XElement node) { this.node = node; }
        public string ApplicationPoolName
        {
            // unset: the site's, then all sites' applicationDefaults
            get
            {
                return (string)node.Attribute("applicationPool")
                    ?? (string)node.Parent.Element("applicationDefaults")?.Attribute("applicationPool")
                    ?? (string)node.Parent.Parent.Element("applicationDefaults")?.Attribute("applicationPool");
            }
            set { node.SetAttributeValue("applicationPool", value); }
        }
        public VirtualDirectoryCollection VirtualDirectories { get { return new VirtualDirectoryCollection(node); } }
    }

    public class VirtualDirectoryCollection
    {
        private readonly XElement app;
        internal VirtualDirectoryCollection(XElement app) { this.app = app; }
        public VirtualDirectory this[string path]
        {
            get { XElement e = ServerManager.Named(app, "virtualDirectory", "path", path); return e == null ? null : new VirtualDirectory(e); }
        }
        public VirtualDirectory Add(string path, string physicalPath)
        {
            XElement e = new XElement("virtualDirectory", new XAttribute("path", path), new XAttribute("physicalPath", physicalPath));
            app.Add(e);
            return new VirtualDirectory(e);
        }
    }

    public class VirtualDirectory
    {
        private readonly XElement node;
        internal VirtualDirectory(XElement node) { this.node = node; }
        public string PhysicalPath { set { node.SetAttributeValue("physicalPath", value); } }
    }
}
