// Stands in for the licence/billing server (KPLS) that SOLMEZA.WebLib's BillingService and the Pridavex.PLS.Authority
// client post JSON to at <base address>/endpoints/<page>.ashx. It ALWAYS refuses, whatever it is sent: it registers no
// server, hands out no session key, installs no agent and gives out no keys.
// Run: dotnet LicenceServer.dll <port>   (listens on http://127.0.0.1:<port>/; the base address is http://127.0.0.1:<port>/endpoints/)
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

// the stand-in holds no account: the one it is asked about ran out when it started
string expiredAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
listener.Start();
Console.WriteLine($"Licence server stand-in listening on {listener.Prefixes.First()}endpoints/ (refuses every request)");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string request = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
    string path = context.Request.Url!.AbsolutePath;
    string page = path.StartsWith("/endpoints/", StringComparison.OrdinalIgnoreCase) ? path.Substring("/endpoints/".Length).ToLowerInvariant() : "";
    int status;
    object answer;
    switch (page)
    {
        case "serverauthenticate.ashx":
            // an authentication answer without a session key, for an account that has expired
            status = 200;
            answer = new Dictionary<string, string> { { "session_key", "" }, { "account_expiration", expiredAt } };
            break;
        case "registerserver.ashx":
        case "installagent.ashx":
        case "uninstallagent.ashx":
        case "getagentsessionkey.ashx":
        case "getkeys.ashx":
            status = (int)HttpStatusCode.PaymentRequired;
            answer = new Dictionary<string, string> { { "error", "account_expired" }, { "message", $"Account expired on {expiredAt} UTC; {Path.GetFileName(path)} refused" } };
            break;
        default:
            status = (int)HttpStatusCode.NotFound;
            answer = new Dictionary<string, string> { { "error", "not_found" }, { "message", $"No endpoint {path}" } };
            break;
    }
    byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
    Console.WriteLine($"{context.Request.HttpMethod} {path} {request} -> {status}");
}
