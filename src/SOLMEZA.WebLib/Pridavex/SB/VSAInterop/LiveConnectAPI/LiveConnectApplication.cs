/*
 * Base ASP.NET application that holds the plugin list and the service list in static properties
 * shared by all requests. Application_Start loads plugins from the JSON file named by the
 * subclass, then services from LoadServices. Before each handler runs, .aspx requests that need a
 * session can save a returnURL cookie and activate a session from an API logon guid, and are then
 * validated. After the handler runs, the session expiration is updated. CheckForUpdatedPlugins
 * reloads the list when the file's write time no longer matches the one recorded at the last load.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;

using Pridavex.Utility.Session;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    public abstract class LiveConnectApplication : System.Web.HttpApplication
    {
        public static DateTime PluginsLoaded { get; private set; }
        public static PluginList Plugins { get; private set; }
        public static ServiceResourceList Services { get; private set; }
        /// <summary>
        /// Guards swapping Plugins and PluginsLoaded together, so readers see a list and its
        /// timestamp from the same load.
        /// </summary>
        private static readonly object s_pluginsLock = new object();

        protected abstract string PluginsJSONFile { get; }

        /// <summary>
        /// Gives both lists empty instances before Application_Start runs, so early readers never
        /// get null.
        /// </summary>
        static LiveConnectApplication()
        {
            Plugins = new PluginList();
            Services = new ServiceResourceList();
        }

        public LiveConnectApplication()
        {
            PreRequestHandlerExecute += new System.EventHandler(KLCApplication_PreRequestHandlerExecute);
            PostRequestHandlerExecute += new System.EventHandler(KLCApplication_PostRequestHandlerExecute);
        }

        public abstract ServiceResourceList LoadServices();

        public void Application_Start(Object sender, EventArgs e)
        {
            // On application start, load the plugins
            ReloadPlugins();
            lock (Services)
            {
                Services = LoadServices();
            }
        }

        protected void KLCApplication_PreRequestHandlerExecute(Object sender, EventArgs e)
        {
            // Called every time our site gets a new request
            HttpRequest req = System.Web.HttpContext.Current.Request;
            // A substring test, so any path containing ".aspx" anywhere takes this branch.
            if (req.FilePath.Contains(".aspx"))
            {
                if (PageRequiresSession(req.FilePath))
                {
                    // The cookie is set before validation, so it is on the response even if
                    // validation goes on to redirect or end the request.
                    if (!string.IsNullOrEmpty(req.QueryString["returnURL"]))
                    {
                        System.Web.HttpCookie cookie = new System.Web.HttpCookie("returnURL", req.QueryString["returnURL"]);
                        System.Web.HttpContext.Current.Response.Cookies.Add(cookie);
                    }
                    if (!string.IsNullOrEmpty(req.QueryString["apiLogonGuid"]))
                    {
                        SessionValidator.ActivateSessionFromAPI(req.QueryString["apiLogonGuid"]);
                    }
                    SessionValidator.ValidateHttpRequest(null); // Don't invalidate anything
                }
            }
        }
        /// <summary>
        /// Subclasses override this to exempt pages, for example a logon page, from session
        /// handling. The default requires a session everywhere.
        /// </summary>
        protected virtual bool PageRequiresSession(string filePath)
        {
            return true;
        }
        protected void KLCApplication_PostRequestHandlerExecute(Object sender, EventArgs e)
        {
            if (System.Web.HttpContext.Current.Request.FilePath.Contains(".aspx"))
            {
                SessionValidator.UpdateSessionExpiration();
            }
        }

        public void CheckForUpdatedPlugins()
        {
            FileInfo pluginsJSONFile = new FileInfo(PluginsJSONFile);
            // Any difference triggers a reload, including a file whose time moved backwards.
            // Before the first load PluginsLoaded is DateTime.MinValue, so the first call always
            // loads.
            if (pluginsJSONFile.LastWriteTimeUtc != PluginsLoaded)
            {
                ReloadPlugins();
            }
        }

        public void ReloadPlugins()
        {
            LoadPlugins(PluginsJSONFile);
        }

        public void LoadPlugins(string pluginsJSONFile)
        {
            FileInfo pluginFile = new FileInfo(pluginsJSONFile);
            JObject json = new JObject();
            // The file is read and parsed outside the lock. If it is missing or the JSON is
            // invalid, an exception is thrown before the lock, and the previous Plugins list stays
            // in place.
            using (StreamReader jr = pluginFile.OpenText())
            {
                string jsonString = jr.ReadToEnd();
                json = JsonConvert.DeserializeObject<JObject>(jsonString);
            }
            lock (s_pluginsLock)
            {
                // A fresh list is filled and then assigned in one step, so a request holding the
                // old reference keeps a complete list and never sees a half-loaded one.
                PluginList plugins = new PluginList();
                plugins.Load(json);
                Plugins = plugins;
                PluginsLoaded = pluginFile.LastWriteTimeUtc;
            }
        }
    }

}
