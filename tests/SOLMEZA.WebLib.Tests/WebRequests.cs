using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using Pridavex.Utility.ConnectionString;
using Tests.Shared;

namespace SOLMEZA.WebLib.Tests
{
    /// <summary>The tests' ways into the site: requests as the web server hands them to ASP.NET, and the rows of the SQL stand-in.</summary>
    public static class WebRequests
    {
        private static XDocument s_webConfig;
        private static readonly MethodInfo s_beginTimeoutPossible = typeof(HttpContext).GetMethod("BeginTimeoutPossible", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>A hand-made HttpContext makes Mono read settings and map paths through the web application's folders: the test's folder.</summary>
        public static void UseTestFolderAsApp()
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        /// <summary>Puts the VSA web root's inc/timeFmt.txt (the site folder has it) in root.</summary>
        public static void CopyTimeFmt(string repoRoot, string root)
        {
            Directory.CreateDirectory(Path.Combine(root, "inc"));
            File.Copy(Path.Combine(repoRoot, "src", "SOLMEZA.WebLib", "Site", "inc", "timeFmt.txt"), Path.Combine(root, "inc", "timeFmt.txt"), true);
        }

        /// <summary>The rows of admins mary (10, master) and sam (11, standard) signed in with sessions 20000001 (role 100) and
        /// 20000002 (role 101), in partition 1: named (Mary Master, Sam Standard, their scopes Master and Sams) or not (scopes '0').</summary>
        public static string MaryAndSam(bool named)
        {
            return (named ? @"
                INSERT INTO administrators (adminName, firstName, lastName, adminType, lastAdminScopeStr, partitionStr) VALUES ('mary', 'Mary', 'Master', 2, 'Master', '1');
                INSERT INTO administrators (adminName, firstName, lastName, adminType, lastAdminScopeStr, partitionStr) VALUES ('sam', 'Sam', 'Standard', 1, 'Sams', '1');
                " : @"
                INSERT INTO administrators (adminName, adminType, lastAdminScopeStr, partitionStr) VALUES ('mary', 2, '0', '1');
                INSERT INTO administrators (adminName, adminType, lastAdminScopeStr, partitionStr) VALUES ('sam', 1, '0', '1');
                ") + @"
                INSERT INTO adminIdTab (adminId, adminName) VALUES (10, 'mary');
                INSERT INTO adminIdTab (adminId, adminName) VALUES (11, 'sam');
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000001, 10, 100, '1', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000002, 11, 101, '1', DATEADD(HOUR, 1, GETDATE()));
                ";
        }

        /// <summary>A new request (so nothing kept from an earlier one), current, with the sessionId cookie (none if null).</summary>
        public static HttpContext SignIn(string session, string query = "", TextWriter output = null, string url = "http://localhost/SOLMEZA/handler.ashx")
        {
            var request = new HttpRequest("", url, query);
            if (session != null)
            {
                request.Cookies.Add(new HttpCookie("sessionId", session));
            }
            return HttpContext.Current = new HttpContext(request, new HttpResponse(output ?? new StringWriter()));
        }

        /// <summary>A context over the request, current, where Response.End ends the handler (as in the web server's pipeline).</summary>
        public static HttpContext Begin(HttpWorkerRequest request)
        {
            var context = new HttpContext(request);
            HttpContext.Current = context;
            s_beginTimeoutPossible.Invoke(context, null);
            return context;
        }

        /// <summary>Runs a step of the current request (see Begin), which Response.End ends; then ends the request: the response
        /// is flushed (last: as at the end of a request, its filters, e.g. gzip, closed) and no request is left current.</summary>
        public static void Run(Action step, bool last = false)
        {
            HttpContext context = HttpContext.Current;
            try
            {
                try
                {
                    step();
                    // Mono may not raise Response.End's abort again at the end of a handler's catch block: it would hit the caller later
                    if ((Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) != 0)
                    {
                        Thread.ResetAbort();
                    }
                }
                catch (ThreadAbortException)
                {
                    Thread.ResetAbort();
                }
                if (last)
                {
                    typeof(HttpResponse).GetMethod("Flush", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null).Invoke(context.Response, new object[] { true });
                }
                else
                {
                    context.Response.Flush();
                }
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        /// <summary>The handler the site's web.config registers at url (/SOLMEZA/ASPx/folder/Name.ashx).</summary>
        public static IHttpHandler Handler(string repoRoot, string url)
        {
            XDocument webConfig = s_webConfig = s_webConfig ?? XDocument.Load(Path.Combine(repoRoot, "src", "SOLMEZA.WebLib", "Site", "web.config"));
            string folder = url.Substring(1, url.LastIndexOf('/') - 1), file = url.Substring(url.LastIndexOf('/') + 1);
            string type = webConfig.Descendants("location").Single(l => (string)l.Attribute("path") == folder)
                .Descendants("add").Single(a => (string)a.Attribute("path") == file).Attribute("type").Value;
            return (IHttpHandler)Activator.CreateInstance(Type.GetType(type, true), true);
        }

        /// <summary>The rows of a query, each as its values joined by '|'.</summary>
        public static string[] Rows(this SqlServerStandIn db, string sql)
        {
            var table = new DataTable();
            using (var adapter = new SqlDataAdapter(sql, db.ConnectionString))
            {
                adapter.Fill(table);
            }
            return table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))).ToArray();
        }

        /// <summary>What read finds once there are as many as expected (or after 20 s).</summary>
        public static string[] WaitFor(int expected, Func<string[]> read)
        {
            for (var watch = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                string[] found = read();
                if (found.Length >= expected || watch.Elapsed > TimeSpan.FromSeconds(20)) return found;
            }
        }
    }

    /// <summary>A fixture: the SQL Server stand-in holding the given rows; requests are made in the test's folder.</summary>
    public abstract class SeededDatabase : IDisposable
    {
        public readonly SqlServerStandIn Db = new SqlServerStandIn();

        protected SeededDatabase(string rows)
        {
            WebRequests.UseTestFolderAsApp();
            Db.Execute(rows);
        }

        public void Dispose()
        {
            Db.Dispose();
        }
    }

    /// <summary>Base of test classes that make requests: points the code at the stand-in; no request is left behind.</summary>
    public abstract class RequestTests : IDisposable
    {
        protected RequestTests(SqlServerStandIn db)
        {
            ConnectionFactory.ConnectionString = db.ConnectionString;
        }

        public void Dispose()
        {
            HttpContext.Current = null;
        }
    }

    /// <summary>A fixture whose rows each test starts from.</summary>
    public interface IResetFixture
    {
        void Reset();
    }

    /// <summary>Base of the test classes of a fixture that is reset for each test.</summary>
    public abstract class ResetTests<TSite> where TSite : IResetFixture
    {
        protected readonly TSite m_site;

        protected ResetTests(TSite site)
        {
            m_site = site;
            site.Reset();
        }
    }

    /// <summary>A browser's request to url (/page) as the web server hands it to ASP.NET: GET, or POST of a urlencoded form, with the
    /// sessionId cookie (none if null).</summary>
    public class SiteRequest : SimpleWorkerRequest
    {
        private readonly string m_url, m_cookie;
        private readonly byte[] m_body;

        public SiteRequest(string url, string query, string session, string form = null, TextWriter output = null)
            : base(url.Substring(1), query, output ?? TextWriter.Null)
        {
            m_url = url;
            m_body = form == null ? null : Encoding.UTF8.GetBytes(form);
            m_cookie = session == null ? null : "sessionId=" + session;
        }

        public override string GetUriPath() { return m_url; }
        public override string GetFilePath() { return m_url; }
        public override string GetPathInfo() { return ""; }
        public override string GetHttpVerbName() { return m_body == null ? "GET" : "POST"; }
        public override byte[] GetPreloadedEntityBody() { return m_body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            switch (index)
            {
                case HeaderCookie: return m_cookie;
                case HeaderContentType: return m_body == null ? null : "application/x-www-form-urlencoded";
                case HeaderContentLength: return m_body == null ? null : m_body.Length.ToString(CultureInfo.InvariantCulture);
                default: return base.GetKnownRequestHeader(index);
            }
        }
    }
}
