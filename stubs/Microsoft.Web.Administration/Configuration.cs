// Stand-in for Microsoft.Web.Administration's configuration classes (IIS 7+ configuration API, not served here): only
// the members KInstallNet calls, over the applicationHost.config XML that ServerManager loaded. A section asked for at
// a location path ("Site/app") is read through the chain root, <location path="Site">, <location path="Site/app">
// (the deepest value wins; collections apply <clear/>, <remove .../> and their items in that order) and written at
// its own <location> element. Removing an inherited item lists the inherited items at that location after a <clear/>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Configuration
    {
        internal readonly string FilePath;
        internal readonly XDocument Document;

        internal Configuration(string filePath, XDocument document)
        {
            FilePath = filePath;
            Document = document;
        }

        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            // An undeclared section is not rejected here; any path names an element. The real API
            // fails when the section is not declared in configSections.
            return new ConfigurationSection(this, (locationPath ?? "").Trim('/'), sectionPath.Split('/'));
        }

        public SectionGroup RootSectionGroup
        {
            get { XElement e = Document.Root.Element("configSections"); return e == null ? null : new SectionGroup(e); }
        }

        public string[] GetLocationPaths()
        {
            return Document.Root.Elements("location").Select(e => (string)e.Attribute("path")).Distinct().ToArray();
        }

        // "", "Site", "Site/app", ... up to location
        internal IEnumerable<string> Chain(string location)
        {
            yield return "";
            string[] parts = location.Length == 0 ? new string[0] : location.Split('/');
            for (int i = 1; i <= parts.Length; i++)
                yield return string.Join("/", parts, 0, i);
        }

        // the element at path under <configuration> (location "") or under <location path=location>
        internal XElement Find(string location, string[] path, bool create)
        {
            XElement e = Document.Root;
            if (location.Length > 0)
            {
                e = Document.Root.Elements("location").FirstOrDefault(l => string.Equals(((string)l.Attribute("path") ?? "").Trim('/'), location, StringComparison.OrdinalIgnoreCase));
                if (e == null && create)
                    Document.Root.Add(e = new XElement("location", new XAttribute("path", location)));
            }
            foreach (string name in path)
            {
                if (e == null)
                    return null;
                XElement child = e.Element(name);
                if (child == null && create)
                    e.Add(child = new XElement(name));
                e = child;
            }
            return e;
        }
    }

    public class ConfigurationElement
    {
        internal readonly Configuration Config;
        internal readonly string Location;
        internal readonly string[] Path;
        internal readonly XElement Node; // a collection item; otherwise Config/Location/Path name a section or its child

        internal ConfigurationElement(Configuration config, string location, string[] path)
        {
            Config = config;
            Location = location;
            Path = path;
        }

        internal ConfigurationElement(XElement node) { Node = node; }

        public object this[string attributeName]
        {
            get
            {
                if (Node != null)
                    return (string)Node.Attribute(attributeName);
                // Values come back as strings, or null when no level sets the attribute. The real
                // API returns the schema's typed value, and the schema default when the attribute
                // is unset.
                string value = null;
                foreach (string level in Config.Chain(Location))
                {
                    XElement e = Config.Find(level, Path, false);
                    if (e != null && e.Attribute(attributeName) != null)
                        value = e.Attribute(attributeName).Value;
                }
                return value;
            }
            set
            {
                // Any attribute name and value are written as text. The real API checks both
                // against the section schema and rejects unknown attributes.
                string text = value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
                (Node ?? Config.Find(Location, Path, true)).SetAttributeValue(attributeName, text);
            }
        }

        public ConfigurationAttributeCollection Attributes { get { return new ConfigurationAttributeCollection(this); } }

        public ConfigurationAttribute GetAttribute(string attributeName) { return new ConfigurationAttribute(this, attributeName); }

        public ConfigurationElement GetChildElement(string elementName)
        {
            return new ConfigurationElement(Config, Location, Path.Concat(new[] { elementName }).ToArray());
        }

        public ConfigurationChildElementCollection ChildElements { get { return new ConfigurationChildElementCollection(this); } }
    }

    public class ConfigurationAttribute
    {
        private readonly ConfigurationElement owner;
        internal ConfigurationAttribute(ConfigurationElement owner, string name) { this.owner = owner; Name = name; }
        public string Name { get; private set; }
        public object Value
        {
            get { return owner[Name]; }
            set { owner[Name] = value; }
        }
    }

    public class ConfigurationAttributeCollection
    {
        private readonly ConfigurationElement owner;
        internal ConfigurationAttributeCollection(ConfigurationElement owner) { this.owner = owner; }
        public ConfigurationAttribute this[string name] { get { return owner.GetAttribute(name); } }
    }

    public class ConfigurationChildElementCollection
    {
        private readonly ConfigurationElement owner;
        internal ConfigurationChildElementCollection(ConfigurationElement owner) { this.owner = owner; }
        public ConfigurationElement this[string name] { get { return owner.GetChildElement(name); } }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(Configuration config, string location, string[] path) : base(config, location, path) { }
        public ConfigurationElementCollection GetCollection() { return new ConfigurationElementCollection(Config, Location, Path); }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(Configuration config, string location, string[] path) : base(config, location, path) { }

        /// <summary>
        /// Both are fixed at true in this stub. The real API takes them from the collection's
        /// schema, which can forbid adds or removes.
        /// </summary>
        public bool AllowsAdd { get { return true; } }
        public bool AllowsRemove { get { return true; } }

        // the item element name of the collections of applicationHost.config's schema that the callers use
        private string ItemName
        {
            get
            {
                string section = Path[Path.Length - 1];
                return section == "staticContent" ? "mimeMap" : section == "httpErrors" ? "error" : "add";
            }
        }

        private List<XElement> Items(bool withOwnLevel)
        {
            List<XElement> items = new List<XElement>();
            foreach (string level in Config.Chain(Location))
            {
                if (!withOwnLevel && level == Location)
                    break;
                XElement e = Config.Find(level, Path, false);
                if (e == null)
                    continue;
                foreach (XElement child in e.Elements())
                {
                    if (child.Name == "clear")
                        items.Clear();
                    else if (child.Name == "remove")
                        items.RemoveAll(i => child.Attributes().All(a => string.Equals((string)i.Attribute(a.Name), a.Value, StringComparison.OrdinalIgnoreCase)));
                    else if (child.Name == ItemName)
                        items.Add(child);
                }
            }
            return items;
        }

        public ConfigurationElement CreateElement(string elementName) { return new ConfigurationElement(new XElement(elementName)); }

        public ConfigurationElement Add(ConfigurationElement element)
        {
            // There is no duplicate-key check here. The real API fails when an item with the same
            // key already exists in the collection.
            Config.Find(Location, Path, true).Add(element.Node);
            return element;
        }

        public void Remove(ConfigurationElement element)
        {
            XElement own = Config.Find(Location, Path, true);
            if (element.Node.Parent != own)
            {
                int index = Items(true).IndexOf(element.Node);
                if (index < 0)
                    throw new ArgumentException("The element is not in the collection.");
                // The real API writes a remove element for the inherited item instead of a clear
                // followed by copies of the inherited items.
                own.AddFirst(new XElement("clear"), Items(false).Select(i => new XElement(i)));
                element = new ConfigurationElement(Items(true)[index]);
            }
            element.Node.Remove();
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return Items(true).Select(i => new ConfigurationElement(i)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SectionGroup
    {
        private readonly XElement node;
        internal SectionGroup(XElement node) { this.node = node; }
        public string Name { get { return (string)node.Attribute("name") ?? ""; } }
        public SectionGroupCollection SectionGroups { get { return new SectionGroupCollection(node.Elements("sectionGroup").Select(e => new SectionGroup(e))); } }
        public SectionDefinitionCollection Sections { get { return new SectionDefinitionCollection(node.Elements("section").Select(e => new SectionDefinition(e))); } }
    }

    public class SectionDefinition
    {
        private readonly XElement node;
        internal SectionDefinition(XElement node) { this.node = node; }
        public string Name { get { return (string)node.Attribute("name"); } }
        public string AllowDefinition { get { return (string)node.Attribute("allowDefinition") ?? "Everywhere"; } }
        public string AllowLocation { get { return (string)node.Attribute("allowLocation") ?? "true"; } }
        public string OverrideModeDefault
        {
            get { return (string)node.Attribute("overrideModeDefault") ?? "Allow"; }
            set { node.SetAttributeValue("overrideModeDefault", value); }
        }
    }

    public class SectionGroupCollection : IEnumerable<SectionGroup>
    {
        private readonly List<SectionGroup> groups;
        internal SectionGroupCollection(IEnumerable<SectionGroup> groups) { this.groups = groups.ToList(); }
        public SectionGroup this[string name] { get { return groups.FirstOrDefault(g => g.Name == name); } }
        public IEnumerator<SectionGroup> GetEnumerator() { return groups.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SectionDefinitionCollection : IEnumerable<SectionDefinition>
    {
        private readonly List<SectionDefinition> sections;
        internal SectionDefinitionCollection(IEnumerable<SectionDefinition> sections) { this.sections = sections.ToList(); }
        public SectionDefinition this[string name] { get { return sections.FirstOrDefault(s => s.Name == name); } }
        public IEnumerator<SectionDefinition> GetEnumerator() { return sections.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
