/*
 * Tests the message exchange HTTP handlers by running each one in-process on a hand-built worker
 * request, against a database fixture shared by the whole collection. CreateSessionHandler returns
 * a session id, a peer mailbox id and an organizer mailbox id. Later calls are signed with an HMAC
 * over the session id and the current time, keyed with the session key. The tests cover
 * first-in-first-out delivery, authentication, cleanup of stale sessions, deletion and the
 * introspection page. They also check that a session created with an agent notifier schedules an
 * agent procedure carrying the session's values as prompt variables.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Newtonsoft.Json.Linq;
using Tests.Shared;
using Valtania.MessageExchange;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Exchange
{
    /// <summary>The VSA database with a master admin (session 30000001) and a standard admin (30000002) signed in.</summary>
    public class ExchangeDatabase : SeededDatabase
    {
        /// <summary>
        /// Sessions 30000001 and 30000002 expire an hour from now. Session 30000003 expired an hour
        /// ago, so a test can show that a dead cookie does not replace a valid signature.
        /// </summary>
        public ExchangeDatabase() : base(@"
                INSERT INTO administrators (adminName, adminType, lastAdminScopeStr, partitionStr) VALUES ('mary', 2, 'Master', '1');
                INSERT INTO administrators (adminName, adminType, lastAdminScopeStr, partitionStr) VALUES ('sam', 1, 'Sams', '1');
                INSERT INTO adminIdTab (adminId, adminName) VALUES (10, 'mary');
                INSERT INTO adminIdTab (adminId, adminName) VALUES (11, 'sam');
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (30000001, 10, 2, '1', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (30000002, 11, 1, '1', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (30000003, 11, 1, '1', DATEADD(HOUR, -1, GETDATE()));")
        {
        }
    }

    /// <summary>One request as fastcgi-mono-server hands it to ASP.NET: method, query, Content-Type, body, cookie.</summary>
    class Request : SimpleWorkerRequest
    {
        /// <summary>
        /// The request fields are captured once and returned by the overrides below.
        /// </summary>
        readonly string m_verb, m_page, m_contentType, m_cookie;
        readonly byte[] m_body;
        public readonly MemoryStream Output = new MemoryStream();

        /// <summary>
        /// The base request is given TextWriter.Null because the response bytes are captured
        /// through SendResponseFromMemory into Output instead.
        /// </summary>
        public Request(string verb, string page, string query, string contentType, byte[] body, string cookie)
            : base("/", AppDomain.CurrentDomain.BaseDirectory, page, query, TextWriter.Null)
        {
            m_verb = verb;
            m_page = page;
            m_contentType = contentType;
            // A null body becomes an empty array, so the length overrides return 0 for bodiless
            // calls.
            m_body = body ?? new byte[0];
            m_cookie = cookie;
        }

        public override string GetHttpVerbName() { return m_verb; }
        /// <summary>
        /// Every request appears under the site's message exchange path, whatever page name is
        /// passed.
        /// </summary>
        public override string GetUriPath() { return "/SOLMEZA/ASPx/MessageExchange/" + m_page; }
        public override byte[] GetPreloadedEntityBody() { return m_body; }
        public override int GetPreloadedEntityBodyLength() { return m_body.Length; }
        public override int GetTotalEntityBodyLength() { return m_body.Length; }
        /// <summary>
        /// The whole body counts as preloaded, so ReadEntityBody always reports that there is
        /// nothing more to read.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }
        /// <summary>
        /// Virtual paths are resolved against the test's base directory.
        /// </summary>
        public override string MapPath(string path) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('/')); }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

        /// <summary>
        /// Content-Length is reported only for POST requests, and the cookie header is sent only
        /// when a session id is given, as "sessionId=&lt;id&gt;".
        /// </summary>
        public override string GetKnownRequestHeader(int index)
        {
            switch (index)
            {
                case HeaderContentType: return m_contentType;
                case HeaderContentLength: return m_verb == "POST" ? m_body.Length.ToString() : null;
                case HeaderCookie: return m_cookie == null ? null : "sessionId=" + m_cookie;
                default: return base.GetKnownRequestHeader(index);
            }
        }
    }

    /// <summary>A type that is not an agent notifier; counts the instances made.</summary>
    public class NotANotifier
    {
        /// <summary>
        /// A static counter shared by every test; the refusal test expects it to stay at 0, which
        /// proves the type was never instantiated.
        /// </summary>
        public static int Made;
        public NotANotifier() { Made++; }
    }

    /// <summary>
    /// xUnit creates one ExchangeDatabase for all tests in this collection and runs them one at a
    /// time. Sessions and script assignments therefore build up across tests, and assertions
    /// compare relative counts or specific ids.
    /// </summary>
    [CollectionDefinition("Message exchange")]
    public class ExchangeCollection : ICollectionFixture<ExchangeDatabase>
    {
    }

    [Collection("Message exchange")]
    public class MessageExchangeTests : RequestTests
    {
        /// <summary>
        /// 64 hex digits, which ToBytes turns into a 32-byte key used both as the session key in
        /// Create and as the HMAC key in Signed.
        /// </summary>
        const string Key = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";
        /// <summary>
        /// Assembly-qualified type names sent as agent_notifier and resolved by the create handler.
        /// </summary>
        const string FileSelection = "SOLMEZA.Notifiers.SolmezaFileSelectionAMXSessionNotifier, SOLMEZA.WebLib";
        const string GuestFileSelection = "SOLMEZA.Notifiers.SolmezaFileSelectionWithGuestAMXSessionNotifier, SOLMEZA.WebLib";
        readonly SqlServerStandIn m_db;

        public MessageExchangeTests(ExchangeDatabase database) : base(database.Db)
        {
            m_db = database.Db;
        }

        /// <summary>
        /// Json parses Body again on every access and throws if the body is not JSON.
        /// </summary>
        class Reply
        {
            public int Status;
            public string ContentType, Body;
            public JObject Json { get { return JObject.Parse(Body); } }
        }

        /// <summary>Runs the handler the site maps to /SOLMEZA/ASPx/MessageExchange/&lt;handler&gt;.ashx.</summary>
        static Reply Call(IHttpHandler handler, string query, string contentType = null, string body = null, string cookie = null)
        {
            // Every call is a POST to "<handler class>.ashx"; a null body is sent as an empty one.
            var request = new Request("POST", handler.GetType().Name + ".ashx", query, contentType, body == null ? null : Encoding.UTF8.GetBytes(body), cookie);
            var context = new HttpContext(request);
            // HttpContext.Current is set for the handler's use and cleared in the finally block,
            // so a failing call never leaks its context into the next test.
            HttpContext.Current = context;
            try
            {
                handler.ProcessRequest(context);
                // The status and content type are read before Flush, which writes the response
                // through SendResponseFromMemory into request.Output.
                int status = context.Response.StatusCode;
                string type = context.Response.ContentType;
                context.Response.Flush();
                return new Reply { Status = status, ContentType = type, Body = Encoding.UTF8.GetString(request.Output.ToArray()) };
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        /// <summary>The utc and auth parameters as a client computes them: HMAC-SHA1 with the session key over session id and time.</summary>
        static string Signed(string sessionId, string key = Key, int minutesAgo = 0)
        {
            // Local time in the sortable "s" format; minutesAgo moves it back, which is how a test
            // makes a signature that is too old.
            string time = DateTime.Now.AddMinutes(-minutesAgo).ToString("s");
            // The HMAC message is the session id followed directly by the time string, with
            // nothing between them.
            byte[] hash = new HMACSHA1(ToBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(sessionId + time));
            // utc carries the time as hex of its UTF-8 bytes. auth is the hash in uppercase hex,
            // with BitConverter's dashes removed, so "0A-1B" becomes "0A1B".
            return "session_id=" + sessionId + "&utc=" + BitConverter.ToString(Encoding.UTF8.GetBytes(time)).Replace("-", "") + "&auth=" + BitConverter.ToString(hash).Replace("-", "");
        }

        static byte[] ToBytes(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            // Each byte comes from two hex digits, so "0A1B" becomes { 0x0A, 0x1B }; a trailing
            // odd digit would be ignored.
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }

        static JObject Create(string notifier = null, string query = "", string cookie = null)
        {
            // Without a notifier, only the session key is sent. With one, agent 111 and the
            // notifier type are added to the JSON.
            string body = "{\"session_key\":\"" + Key + "\"" + (notifier == null ? "" : ",\"agent_guid\":\"111\",\"agent_notifier\":\"" + notifier + "\"") + "}";
            Reply reply = Call(new CreateSessionHandler(), query, "application/json", body, cookie);
            // A non-200 reply fails the test and shows the reply body as the failure message.
            Assert.True(reply.Status == 200, reply.Body);
            return reply.Json;
        }

        static Reply Post(JObject s, string mailbox, string contentType, string body, string auth = null)
        {
            // The signature defaults to s's own session. Passing auth lets a test sign with
            // another session while addressing this session's mailbox.
            return Call(new PostMessageHandler(), (auth ?? Signed((string)s["session_id"])) + "&mailbox_id=" + s[mailbox], contentType, body);
        }

        static Reply Retrieve(JObject s, string mailbox, string auth = null, string cookie = null)
        {
            return Call(new RetrieveMessageHandler(), (auth ?? Signed((string)s["session_id"])) + "&mailbox_id=" + s[mailbox], cookie: cookie);
        }

        [Theory]
        [InlineData(FileSelection, "", "30000001", 1152, "mary", null)]
        [InlineData(GuestFileSelection, "guestAgentGuid=444", null, 1153, "", "444")]
        public void CreateWithANotifierSchedulesTheAgentProcedureWithTheSessionVariables(string notifier, string query, string cookie, int scriptId, string admin, string guest)
        {
            // The plain notifier is created with the master admin's cookie, so actionAdmin is
            // mary. The guest notifier is created without a cookie, with guestAgentGuid 444 in the
            // query string.
            JObject s = Create(notifier, query, cookie);

            object id = s["agent_notifier_token"]["scriptAssignmentId"].ToObject<long>();
            // Expects the script, agent 111, the execution time, the admin (empty when null) and
            // priority 1 as one pipe-joined string.
            Assert.Equal(scriptId + "|111|1970-01-01 00:00:00|" + admin + "|1", m_db.Scalar(
                "SELECT CONVERT(varchar(10), scriptId) + '|' + CONVERT(varchar(26), agentGuid) + '|' + CONVERT(varchar(19), execScriptTime, 120) + '|' + ISNULL(actionAdmin, '') + '|' + CONVERT(varchar(10), scriptPriority) FROM scriptAssignment WHERE id = " + id));
            // Reads one prompt variable of the scheduled assignment by name.
            Func<string, object> variable = name => m_db.Scalar("SELECT varValue FROM scriptPromptVars WHERE scriptAssignmentId = " + id + " AND varName = '" + name + "'");
            // The mailbox ids are crossed. mailboxId holds the peer mailbox, which the agent reads
            // from, and peerMailboxId holds the organizer mailbox, which the agent writes to.
            Assert.Equal(new object[] { Key, (string)s["session_id"], (string)s["peer_mailbox_id"], (string)s["organizer_mailbox_id"], "/SOLMEZA/ASPx", guest },
                new[] { variable("sessionKey"), variable("sessionId"), variable("mailboxId"), variable("peerMailboxId"), variable("baseUri"), variable("guestAgentGuid") });
        }

        [Fact]
        public void AGuestNotifierWithoutTheGuestAgentSchedulesNothing()
        {
            // The database is shared, so the test counts assignments before and after the call
            // instead of expecting an absolute number.
            object before = m_db.Scalar("SELECT COUNT(*) FROM scriptAssignment");
            Reply reply = Call(new CreateSessionHandler(), "", "application/json", "{\"session_key\":\"" + Key + "\",\"agent_guid\":\"111\",\"agent_notifier\":\"" + GuestFileSelection + "\"}");
            // Without guestAgentGuid in the query, the guest notifier makes creation fail with 500
            // and no assignment is added.
            Assert.Equal(500, reply.Status);
            Assert.Equal(before, m_db.Scalar("SELECT COUNT(*) FROM scriptAssignment"));
        }

        [Fact]
        public void ANotifierThatIsNoAgentNotifierIsRefusedWithoutBeingMade()
        {
            Reply reply = Call(new CreateSessionHandler(), "", "application/json", "{\"session_key\":\"" + Key + "\",\"agent_guid\":\"111\",\"agent_notifier\":\"" + typeof(NotANotifier).AssemblyQualifiedName + "\"}");
            // The 500 status together with a count of 0 shows that the handler checks the type
            // before creating any instance of it.
            Assert.Equal(new[] { 500, 0 }, new[] { reply.Status, NotANotifier.Made });
        }

        [Fact]
        public void EachSideRetrievesWhatTheOtherPostedInOrderThenNothing()
        {
            JObject s = Create();

            // the browser writes to the agent's mailbox (the peer), the agent to the browser's (the organizer)
            Assert.Equal(200, Post(s, "peer_mailbox_id", "application/json", "{\"n\":1}").Status);
            Assert.Equal(200, Post(s, "peer_mailbox_id", "application/xml", "<n>2</n>").Status);
            Assert.Equal(200, Post(s, "organizer_mailbox_id", "application/json", "{\"reply\":1}").Status);

            // The two messages posted to the peer mailbox come back in posting order, each with
            // the content type it was posted with.
            Reply first = Retrieve(s, "peer_mailbox_id"), second = Retrieve(s, "peer_mailbox_id"), reply = Retrieve(s, "organizer_mailbox_id");
            Assert.Equal(new object[] { 200, "application/json", "{\"n\":1}", 200, "application/xml", "<n>2</n>", 200, "{\"reply\":1}" },
                new object[] { first.Status, first.ContentType, first.Body, second.Status, second.ContentType, second.Body, reply.Status, reply.Body });
            Reply empty = Retrieve(s, "peer_mailbox_id");
            // Once a mailbox is empty, retrieval answers 204 with an empty body.
            Assert.Equal(new object[] { 204, "" }, new object[] { empty.Status, empty.Body });
        }

        [Fact]
        public void AKeepAliveKeepsTheSessionThroughTheCleanUpThatEndsAnIdleOne()
        {
            JObject kept = Create(), idle = Create();
            // The sleeps place cutOff strictly after both sessions were created and strictly
            // before the keep-alive below.
            System.Threading.Thread.Sleep(20);
            DateTime cutOff = DateTime.Now;
            System.Threading.Thread.Sleep(20);

            // An empty keep-alive post refreshes the kept session. The 204 at the end shows it was
            // not queued as a message.
            Assert.Equal(200, Post(kept, "peer_mailbox_id", "application/json; messageid=\"KeepAlive\"", "").Status);
            // the maintenance thread's cycle, with the age limits at the cut-off
            Type exchangeType = typeof(CreateSessionHandler).Assembly.GetType("Valtania.MessageExchange.MessageExchange");
            // Reflection reaches the singleton and its private RemoveStaleSessions(DateTime,
            // DateTime) method, so one cleanup pass runs with both age limits at cutOff instead of
            // waiting for the background thread.
            object exchange = exchangeType.GetProperty("Instance").GetValue(null);
            exchangeType.GetMethod("RemoveStaleSessions", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(DateTime), typeof(DateTime) }, null)
                .Invoke(exchange, new object[] { cutOff, cutOff });

            // The kept session survives and its mailbox is empty (204). The idle session was
            // removed, so its mailbox is refused (403).
            Assert.Equal(new[] { 204, 403 }, new[] { Retrieve(kept, "peer_mailbox_id").Status, Retrieve(idle, "peer_mailbox_id").Status });
        }

        [Theory]
        [InlineData("wrong key", null)]
        [InlineData("an hour old", null)]
        [InlineData("no signature", null)]
        [InlineData("no signature", "30000003")]
        public void AWrongSignatureIsRefusedUnlessALiveVsaSessionComesWithTheRequest(string fault, string cookie)
        {
            JObject s = Create();
            string sessionId = (string)s["session_id"];
            // "wrong key" signs with every '0' in the key replaced by '1'. "an hour old" signs
            // with a time 60 minutes back. "no signature" sends neither utc nor auth.
            string auth = fault == "wrong key" ? Signed(sessionId, Key.Replace('0', '1')) : fault == "an hour old" ? Signed(sessionId, minutesAgo: 60) : "session_id=" + sessionId;
            // A message is posted first so that the accepted retrieval at the end returns 200
            // rather than 204.
            Post(s, "peer_mailbox_id", "application/json", "{}");

            Reply refused = Retrieve(s, "peer_mailbox_id", auth, cookie);
            // Each faulty signature is refused with the same 403 JSON body, both with no cookie
            // and with the expired session 30000003.
            Assert.Equal(new object[] { 403, "{\"success\":false,\"msg\":\"Operation failed due to invalid authentication\"}" }, new object[] { refused.Status, refused.Body });
            // The same faulty signature is accepted when the live session 30000002 comes with the
            // request.
            Assert.Equal(200, Retrieve(s, "peer_mailbox_id", auth, "30000002").Status);
        }

        [Fact]
        public void AMailboxOfAnotherSessionIsRefused()
        {
            JObject s = Create(), other = Create();
            Post(other, "peer_mailbox_id", "application/json", "{\"n\":1}");
            string auth = Signed((string)s["session_id"]);

            // A valid signature for s does not open a mailbox of the other session, for either
            // retrieving or posting.
            Assert.Equal(new[] { 403, 403 }, new[] { Retrieve(other, "peer_mailbox_id", auth).Status, Post(other, "peer_mailbox_id", "application/json", "{}", auth).Status });
            Reply kept = Retrieve(other, "peer_mailbox_id");
            // The message posted to the other session is still there after the refused calls, and
            // the mailbox is empty once it has been read.
            Assert.Equal(new object[] { 200, "{\"n\":1}", 204 }, new object[] { kept.Status, kept.Body, Retrieve(other, "peer_mailbox_id").Status });
        }

        [Fact]
        public void DeleteEndsTheSessionAndBothMailboxes()
        {
            JObject s = Create();
            string auth = Signed((string)s["session_id"]);

            // Delete needs only the signed query string and answers 200 with an empty body.
            Reply deleted = Call(new DeleteSessionHandler(), auth);
            Assert.Equal(new object[] { 200, "" }, new object[] { deleted.Status, deleted.Body });
            // After deletion, even a retrieval with a live cookie is refused, and so are a post
            // and a second delete.
            Assert.Equal(new[] { 403, 403, 403 }, new[] { Retrieve(s, "organizer_mailbox_id", auth, "30000002").Status, Post(s, "peer_mailbox_id", "application/json", "{}", auth).Status, Call(new DeleteSessionHandler(), auth).Status });
        }

        [Theory]
        [InlineData("30000001", 200)]
        [InlineData("30000002", 401)]
        public void IntrospectionShowsTheSessionsToAMasterAdminOnly(string cookie, int status)
        {
            JObject s = Create();
            Post(s, "organizer_mailbox_id", "application/json", "{\"n\":1}");

            Reply page = Call(new IntrospectionHandler(), "", cookie: cookie);
            Assert.Equal(status, page.Status);
            // The expected HTML lists the organizer mailbox, its message count, and each message's
            // content type and size; 7 is the byte length of {"n":1}. The standard admin gets 401
            // and the page is not shown.
            Assert.Equal(status == 200, page.Body.Contains("<p>Organizer: " + s["organizer_mailbox_id"] + "</p><p>1 messages waiting</p><ul><li>application/json [7 bytes]</li>"));
        }

        [Fact]
        public void IntrospectionShowsTheContentTypeAsText()
        {
            JObject s = Create();
            Post(s, "peer_mailbox_id", "application/json; messageid=\"Reply\"", "{\"n\":1}");

            // The content type is HTML-encoded on the page, so its quotes appear as &quot;.
            Assert.Contains("<li>application/json; messageid=&quot;Reply&quot; [7 bytes]</li>", Call(new IntrospectionHandler(), "", cookie: "30000001").Body);
        }
    }
}
