// Stands in for the VSA's classic-ASP pages (the VSA web site on localhost) that ASPInterop posts the session cookie to
// ("cookieSession=<sessionId>"). Each .asp page answers as the VSA's user-list page does: the WHERE clause (over machNameTab)
// that selects the machines of that session's machine list - the agents in its admin's scope that match the session's
// machine and group filters ('' or '*' = all, '*' a wildcard). A missing or non-numeric session is refused (400).
// Run: dotnet ClassicAsp.dll <port>   (listens on http://localhost:<port>/)
using System.Net;
using System.Text;
using System.Web;

var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{int.Parse(args[0])}/");
listener.Start();
Console.WriteLine($"listening on {listener.Prefixes.First()}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string form = new StreamReader(context.Request.InputStream, Encoding.ASCII).ReadToEnd();
    string session = HttpUtility.ParseQueryString(form)["cookieSession"] ?? "";
    string path = context.Request.Url!.AbsolutePath;
    string answer;
    if (context.Request.HttpMethod != "POST" || !path.EndsWith(".asp", StringComparison.OrdinalIgnoreCase))
    {
        context.Response.StatusCode = 404;
        answer = "Not found: " + path;
    }
    else if (!int.TryParse(session, out int sessionId))
    {
        context.Response.StatusCode = 400;
        answer = "Invalid session";
    }
    else
    {
        string filter(string column, string setting) =>
            $"(ISNULL((SELECT {setting} FROM appSession WHERE appSessionId = {sessionId}), '') IN ('', '*') OR {column} LIKE REPLACE((SELECT {setting} FROM appSession WHERE appSessionId = {sessionId}), '*', '%'))";
        answer = $"agentGuid IN (SELECT ID FROM dbo.fn_ScopedOrgMachines({sessionId})) AND {filter("machName", "machineIdFil")} AND {filter("groupName", "groupIdFil")}";
    }
    byte[] body = Encoding.ASCII.GetBytes(answer);
    context.Response.ContentType = "text/plain";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
    Console.WriteLine($"{context.Request.HttpMethod} {path} cookieSession={session} -> {context.Response.StatusCode}");
}
