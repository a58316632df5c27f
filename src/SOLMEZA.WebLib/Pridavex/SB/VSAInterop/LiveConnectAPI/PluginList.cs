using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
	/// <summary>
	/// The Live Connect plugins, loaded from the plugins JSON file: { "pluginName": { "DisabledTag": ..., ... }, ... }
	/// </summary>
	public class PluginList
	{
		private readonly Dictionary<string, Plugin> m_plugins = new Dictionary<string, Plugin>();

		/// <summary>
		/// Throws KeyNotFoundException for a name not in the list.
		/// </summary>
		public Plugin this[string name]
		{
			get { return m_plugins[name]; }
		}

		public IEnumerable<KeyValuePair<string, Plugin>> PluginsCollection
		{
			get { return m_plugins; }
		}

		public void Load(JObject json)
		{
			foreach (JProperty plugin in json.Properties())
			{
				// Assignment by name means a second Load replaces same-named plugins and keeps the
				// rest.
				m_plugins[plugin.Name] = plugin.Value.ToObject<Plugin>();
			}
		}
	}

	/// <summary>
	/// The HTML tags that show one plugin on the Live Connect page
	/// </summary>
	public class Plugin
	{
		public string DisabledTag { get; set; }
		public string NPTag { get; set; }
		public string NPTagForMacAgent { get; set; }
		public string CombinedTag { get; set; }
		public string CombinedTagForMacAgent { get; set; }
		public bool MacEnabled { get; set; }
	}

	/// <summary>
	/// The names (without extension) of the KLC service files pushed to agents from VSAHiddenFiles\KLC
	/// </summary>
	public class ServiceResourceList : List<string>
	{
	}
}
