/*
 * Tests small interop utilities: the RC4 decryptor, the Hermes scheduler client with its XML
 * payload builders, and a typed reflection getter. The scheduler tests point the static
 * HermesWebServiceHelpers.Url at a one-request local HTTP listener for the length of one call.
 * They capture the form the client posts, and Fields flattens that form's XML payload into
 * name=value pairs for comparison. PostedToHermes restores the URL afterwards, because it is
 * shared by every test that uses the client.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Pridavex.Utility.Encryption;
using Pridavex.Utility.HermesWebService;
using Pridavex.Utility.Scheduler;
using Pridavex.SB.VSAInterop.Utilities;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    [Collection("Interop VSA site")]
    public class UtilityTests : InteropTests
    {
        public UtilityTests(InteropSite site) : base(site) { }

        /// <summary>
        /// Its Name is never set, so reading it through reflection yields a null.
        /// </summary>
        private class Contact
        {
            public string Name { get; set; }
        }

        [Theory]
        [InlineData("BBF316E8D940AF0AD3", "Key", "Plaintext")]     // RC4 test vectors
        [InlineData("1021BF0420", "", "")]                         // no key: nothing
        public void DecryptStoreIncIsRC4(string cipherHex, string key, string plain)
        {
            // Parses the hex two characters per byte, so the 18-character cipher gives 9 bytes and
            // the 10-character one gives 5. With an empty key the second case expects an empty
            // result.
            byte[] cipher = Enumerable.Range(0, cipherHex.Length / 2).Select(i => Convert.ToByte(cipherHex.Substring(i * 2, 2), 16)).ToArray();

            Assert.Equal(plain, new CryptoRC4().DecryptStoreInc(cipher, key));
        }

        /// <summary>Calls the Hermes client against a listener that keeps the form posted and answers with task id 42.</summary>
        private static NameValueCollection PostedToHermes(Func<SchedulerHelpers, string> call)
        {
            // Binding to port 0 lets the OS choose a free port, which is read and released at once
            // so HttpListener can claim it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var listener = new HttpListener();
            // HttpListener requires each prefix to end with "/".
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            NameValueCollection form = null;
            // The single request is served on its own thread, because the client call below blocks
            // this thread until it gets the reply.
            var serve = new Thread(() =>
            {
                HttpListenerContext context = listener.GetContext();
                // The request body is parsed as a URL-encoded form, so the tests can look its
                // fields up by name.
                form = HttpUtility.ParseQueryString(new System.IO.StreamReader(context.Request.InputStream).ReadToEnd());
                // 42 is the result the client is expected to extract and return.
                byte[] reply = Encoding.UTF8.GetBytes("<Results><Result>42</Result></Results>");
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            });
            serve.Start();
            string previous = HermesWebServiceHelpers.Url;
            HermesWebServiceHelpers.Url = "http://127.0.0.1:" + port + "/EventScheduler";
            try
            {
                // The call gets a fresh SchedulerHelpers and must return the listener's 42.
                Assert.Equal("42", call(new SchedulerHelpers()));
                // Joining ensures the server thread has assigned form before it is returned.
                serve.Join();
                return form;
            }
            finally
            {
                // The URL is restored and the listener closed even when the assertion fails.
                HermesWebServiceHelpers.Url = previous;
                listener.Close();
            }
        }

        private static string Fields(NameValueCollection form)
        {
            // Matches DataField elements by local name, so the payload's namespace is ignored.
            // Each field becomes name=value, taken from its first child's value attribute, and the
            // pairs are joined with ";".
            return string.Join(";", XDocument.Parse(form["payload"]).Descendants().Where(e => e.Name.LocalName == "DataField")
                .Select(e => e.Attribute("name").Value + "=" + e.Elements().First().Attribute("value").Value));
        }

        /// <summary>
        /// The form's adminId is expected from the current request's session: 10 for session
        /// 20000001, and 0 for an unknown session or none. The payload's SessionAdminId, by
        /// contrast, comes from the argument 11.
        /// </summary>
        [Theory]
        [InlineData("20000001", "10")]     // mary's session (administrators.sessionId): her admin id
        [InlineData("20009999", "0")]      // a session of nobody
        [InlineData(null, "0")]
        public void ProcedureOnOneAgentIsSentAsTheSessionsAdminOfItsPartition(string session, string adminId)
        {
            NameValueCollection form = null;
            // Visit runs the call inside a request for schedule.ashx carrying the given session
            // cookie.
            new Visit("schedule.ashx", "", session).Run(() => form = PostedToHermes(s => s.createScheduleForAgent("", 777, "Collect logs", "111", 11, 20000002)));

            // agentGuid is expected absent at form level for a one-agent procedure; the guid
            // travels only in the payload.
            Assert.Equal(new[] { "EventScheduler", "ScheduleAgentProc", "EventScheduler", adminId, "1", "20000002", null },
                new[] { form["transaction"], form["operation"], form["handler"], form["adminId"], form["partitionId"], form["appSessionId"], form["agentGuid"] });
            Assert.Equal("SessionAdminId=11;ScriptId=777;ScriptName=Collect logs;agentGuid=111;RunOnceRunNow=Y", Fields(form));
        }

        [Fact]
        public void EndUserTaskNamesItsAgentToHermesAndCarriesTheRecurrence()
        {
            // No Visit wraps this call, so adminId 10 comes from the argument rather than from a
            // session.
            NameValueCollection form = PostedToHermes(s => s.scheduleTaskOnAgentFromEndUser("{\"recurrenceType\":\"DAILY\",\"startTime\":\"10:30:00\"}", "333", 10, 20000001,
                "Portal backup", "OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupTask", "AgentGuid=#GETVARGUID#"));

            // Unlike the one-agent procedure, this operation is expected to send agentGuid as a
            // form field too.
            Assert.Equal(new[] { "ScheduleAgentTask", "10", "333" }, new[] { form["operation"], form["adminId"], form["agentGuid"] });
            // The recurrence JSON's two properties are expected appended as payload fields after
            // TaskData.
            Assert.Equal("SessionAdminId=10;agentGuid=333;TaskRowDesc=Portal backup;TaskEndPoint=OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupTask;TaskData=AgentGuid=#GETVARGUID#;recurrenceType=DAILY;startTime=10:30:00",
                Fields(form));
        }

        [Fact]
        public void PayloadDocumentIsWrittenWithItsFieldsInThePresentationServicesNamespace()
        {
            XmlDocument doc = new SchedulerHelpers().buildDataPayloadForScriptDoc("", 777, "Collect logs", "111", 11);
            var written = new System.IO.StringWriter();
            // Saving through an XmlWriter produces the text that would be sent. Reading it back
            // with the namespace checks that the elements were created in it, which Fields cannot
            // check since it matches local names only.
            using (XmlWriter writer = XmlWriter.Create(written))
            {
                doc.Save(writer);
            }

            XNamespace ns = "http://www.pridavex.com/vsa/2008/09/PresentationServices";
            Assert.Equal("SessionAdminId=11;ScriptId=777;ScriptName=Collect logs;agentGuid=111;RunOnceRunNow=Y", string.Join(";",
                XDocument.Parse(written.ToString()).Root.Element(ns + "DataRecord").Elements(ns + "DataField").Select(e => e.Attribute("name").Value + "=" + e.Element(ns + "FieldValue").Attribute("value").Value)));
        }

        [Fact]
        public void ObsoletePayloadIsEscapedTextAndSchedulerDataSplitsIntoFields()
        {
            var helpers = new SchedulerHelpers();
#pragma warning disable 618
            // The obsolete builder returns escaped text rather than a document. Given nulls, it is
            // expected to emit only SessionAdminId and RunOnceRunNow.
            Assert.Equal("&lt;DataObject xmlns=\"http://www.pridavex.com/vsa/2008/09/PresentationServices\"&gt;&lt;DataRecord&gt;"
                + "&lt;DataField name=\"SessionAdminId\"&gt;&lt;FieldValue value=\"10\"/&gt;&lt;/DataField&gt;&lt;DataField name=\"RunOnceRunNow\"&gt;&lt;FieldValue value=\"Y\"/&gt;&lt;/DataField&gt;"
                + "&lt;/DataRecord&gt;&lt;/DataObject&gt;", helpers.buildDataPayloadForHermesEndpoint("null", null, null, null, null, 10));
#pragma warning restore 618
            // The flat JSON object is expected to become a dictionary of its string values.
            Assert.Equal(new Dictionary<string, string> { { "recurrenceType", "HOURLY" }, { "recurringHoursInterval", "2" } }, helpers.getSchedulerDataProperties("{\"recurrenceType\":\"HOURLY\",\"recurringHoursInterval\":\"2\"}"));
            // The error text is expected from the Message attribute of a SysError element.
            Assert.Equal("Agent not found", helpers.parseAndReturnResultErrorMessage("<SysError Message=\"Agent not found\" />"));
        }

        [Fact]
        public void TypedPropertyGetterGivesTheDefaultForANullValue()
        {
            // A string property left null is expected to come back as default(string), which is
            // null.
            Assert.Null(ReflectionUtilities.GetProperty<string>(new Contact(), "Name"));
        }
    }
}
