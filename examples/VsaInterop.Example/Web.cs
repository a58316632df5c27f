using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Security;

namespace VsaInterop.Example
{
    /// <summary>
    /// One browser request to the VSA web site (http://localhost:Port/page) as the web server hands it to ASP.NET:
    /// the sessionId cookie, a user agent and an If-None-Match header; keeps the status, headers and body sent back.
    /// </summary>
    class Visit : SimpleWorkerRequest
    {
        /// <summary>
        /// Shared by every Visit; GetLocalPort reports it, so set it before a request that builds
        /// URLs from the port.
        /// </summary>
        public static int Port = 80;
        readonly string m_session, m_userAgent, m_ifNoneMatch;
        public readonly NameValueCollection Sent = new NameValueCollection();
        public readonly StringBuilder Body = new StringBuilder();
        public int Status;

        public Visit(string page, string query, string session, string userAgent = null, string ifNoneMatch = null)
            : base(page, query, TextWriter.Null)
        {
            m_session = session;
            m_userAgent = userAgent;
            m_ifNoneMatch = ifNoneMatch;
            // while a handler runs, Response.End ends it (as in the web server's pipeline)
            HttpContext.Current = new HttpContext(this);
            // The member is found by name through reflection; if GetMethod finds nothing it
            // returns null and the Invoke call throws.
            typeof(HttpContext).GetMethod("BeginTimeoutPossible", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(HttpContext.Current, null);
        }

        public override int GetLocalPort() { return Port; }
        public override string GetServerName() { return "localhost"; }
        public override string GetFilePath() { return GetUriPath(); }
        public override string GetPathInfo() { return ""; }
        public override string GetKnownRequestHeader(int index)
        {
            // With no session the request carries no Cookie header at all, rather than an empty
            // sessionId cookie.
            if (index == HeaderCookie) return m_session == null ? null : "sessionId=" + m_session;
            if (index == HeaderUserAgent) return m_userAgent;
            if (index == HeaderIfNoneMatch) return m_ifNoneMatch;
            return base.GetKnownRequestHeader(index);
        }
        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
        /// <summary>
        /// Keyed by header name, so a header sent twice keeps only its last value.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value) { Sent[GetKnownResponseHeaderName(index)] = value; }
        public override void SendUnknownResponseHeader(string name, string value) { Sent[name] = value; }
        public override void SendResponseFromMemory(byte[] data, int length) { Body.Append(Encoding.UTF8.GetString(data, 0, length)); }
        public override void SendResponseFromFile(string filename, long offset, long length) { Body.Append(File.ReadAllText(filename).Substring((int)offset, (int)length)); }

        /// <summary>Runs a handler step; a Response.End inside it ends the request.</summary>
        public Visit Run(Action step)
        {
            // Run reads the HttpContext.Current set by the constructor and clears it at the end,
            // so each Visit can be run only once.
            try
            {
                step();
            }
            catch (ThreadAbortException)
            {
                // Without ResetAbort the abort raised by Response.End would be rethrown when this
                // catch block ends, and the caller would never get the Visit back.
                Thread.ResetAbort();
            }
            // Flush pushes the buffered status, headers and body through the Send overrides before
            // the context is dropped.
            HttpContext.Current.Response.Flush();
            // Cleared so the next Visit starts from its own context.
            HttpContext.Current = null;
            return this;
        }
    }

    /// <summary>The Live Connect web application (its Global.asax): plugin tags from plugins.json, the KLC service files.</summary>
    class LiveConnectSite : LiveConnectApplication
    {
        protected override string PluginsJSONFile { get { return Path.Combine(HttpRuntime.AppDomainAppPath, "LiveConnect", "plugins.json"); } }

        public override ServiceResourceList LoadServices()
        {
            return new ServiceResourceList { "DllLiveConnectHost", "KLCFileManager" };
        }

        /// <summary>A request for a page of the site, through the application's events around the page.</summary>
        public void Serve(Visit visit, System.Web.UI.Page page)
        {
            visit.Run(() =>
            {
                // If the page calls Response.End, the abort leaves this lambda and the
                // post-request event never runs.
                KLCApplication_PreRequestHandlerExecute(this, EventArgs.Empty);
                page.ProcessRequest(HttpContext.Current);
                KLCApplication_PostRequestHandlerExecute(this, EventArgs.Empty);
            });
        }
    }

    /// <summary>The Live Connect page: starts the KLC session on the agent and shows the plugin tags.</summary>
    class LiveConnectPage : KLCPage
    {
        public static readonly string[] Plugins = { "DesktopThumbnail", "FileManager", "CommandLine", "LiveConnectRelay" };

        protected override string FunctionName { get { return "Live Connect"; } }
        protected override FunctionAccess.FunctionId FunctionId { get { return FunctionAccess.FunctionId.DesktopAccess; } }

        protected void Page_Load(object sender, EventArgs e)
        {
            SetupLiveConnect();
            Response.Write("sid=" + SessionId + " relay=" + UseRelay + " ip=" + IPAddress + " services=" + ServiceIpAddressList + " startKLC assignment=" + StartKLCScriptId);
            foreach (string plugin in Plugins)
            {
                Response.Write("\n  " + plugin + ": " + GetPlugin(plugin));
            }
        }
    }

    /// <summary>An Online Backup page (SOLMEZAPage) of the schedule function.</summary>
    class SchedulePage : SOLMEZA.WebLib.ASPx.SOLMEZAPage
    {
        protected override string FunctionName { get { return "Schedule"; } }
        protected override FunctionAccess.FunctionId FunctionId { get { return FunctionAccess.FunctionId.KoApiSchedule; } }

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Write(string.Format("{0} for {1}: VSA {2} (help {3}), language {4} ({5}), portal user {6}",
                TabName, LoggedInAdmin.Name, VSAVersion, VSAHelpVersion, LanguageName, CultureInfoName, RemoteVSAUserLoggedIn));
        }
    }

    /// <summary>A script bundle page: the two files, cached by the browser until one of them changes.</summary>
    class ScriptBundle : CachingPageWrapper
    {
        public override string[] WrappedFiles { get { return new[] { "js/a.js", "js/b.js" }; } }
    }
}
