using System;
using System.IO;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;
using Pridavex.Utility.Globalization;
using Pridavex.Utility.Scheduler;
using Tests.Shared;
using Valtania.Diagnostics;
using Valtania.Net;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Libraries
{
    // The admin signed in with session 4711 reads German (12); the site's default language is French (11).
    public class TranslationTests : RequestTests, IClassFixture<SqlServerStandIn>
    {
        private const string c_longText = "A text longer than the 128 characters of langPacShort.baseStr, so that its translation is kept in the langPac table instead of the short one.";
        private readonly SqlServerStandIn m_db;

        public TranslationTests(SqlServerStandIn db) : base(db)
        {
            m_db = db;
            db.Execute(@"DELETE FROM administrators; DELETE FROM adminDefaults; DELETE FROM siteParams; DELETE FROM langPacShort; DELETE FROM langPac;
                DELETE FROM orgCalendarSchedule;
                INSERT INTO administrators (adminName, sessionId) VALUES ('hans', 4711);
                INSERT INTO adminDefaults (adminName, langId) VALUES ('hans', 12);
                INSERT INTO siteParams (defaultLangId) VALUES (11);
                INSERT INTO langPacShort (langId, baseStr, str) VALUES (12, 'Bad Request', 'Ungültige Anfrage');
                INSERT INTO langPacShort (langId, baseStr, str) VALUES (12, '{0} Days', '{0} Tage');
                INSERT INTO langPacShort (langId, baseStr, str) VALUES (11, 'Bad Request', 'Requête incorrecte');
                INSERT INTO langPac (langId, baseStr, str) VALUES (12, '" + c_longText + @"', 'Ein langer Text');
                INSERT INTO orgCalendarSchedule (agentGuid, rowDesc, recurrenceType, recurringWeeksInterval, mondayFlag, fridayFlag)
                    VALUES (123456789012, 'weekly backup', 'WEEKLY', 2, 'Y', 'Y');
                INSERT INTO orgCalendarSchedule (agentGuid, rowDesc, recurrenceType, monthlyIntervalType, monthlySpecificDay)
                    VALUES (123456789012, 'monthly backup', 'MONTHLY', '1', 'WEEKDAY');
                INSERT INTO orgCalendarSchedule (agentGuid, rowDesc) VALUES (123456789012, 'once')");
        }

        // a new request (so nothing kept from an earlier one), signed in with the given VSA session
        private static HttpContext NewRequest(string sessionId, TextWriter output) => WebRequests.SignIn(sessionId, "", output, "http://localhost/");

        [Theory]
        [InlineData("4711", "Bad Request", "Ungültige Anfrage")]   // the admin's language
        [InlineData("4711", "Not in the language pack", "Not in the language pack")]
        [InlineData("4711", c_longText, "Ein langer Text")]
        [InlineData(null, "Bad Request", "Requête incorrecte")]    // nobody signed in: the site's language
        public void TranslateUsesTheLanguageOfTheRequest(string sessionId, string text, string expected)
        {
            NewRequest(sessionId, new StringWriter());
            Assert.Equal(expected, Xlate.Translate(text));
        }

        [Fact]
        public void FormatTranslatesThenFillsIn()
        {
            NewRequest("4711", new StringWriter());
            Assert.Equal("3 Tage", Xlate.Format("{0} Days", 3));
            Assert.Equal("de-DE", Xlate.GetCultureName());
        }

        [Fact]
        public void TranslateWorksWithNoHttpContext()
        {
            // as in the monitor service: no request, the site's default language
            string translated = null;
            Thread service = new Thread(() => translated = Xlate.Translate("Bad Request"));
            service.Start();
            service.Join();
            Assert.Equal("Requête incorrecte", translated);
        }

        [Fact]
        public void TranslateForAGivenLanguageAndDatabase()
        {
            Assert.Equal("Ungültige Anfrage", Xlate.Translate("Bad Request", 12, m_db.ConnectionString));
            Assert.Equal("Ungültige Anfrage", Xlate.Translate("Bad Request", "de-DE", m_db.ConnectionString));
            Assert.Equal("ßąđ Řęqůęşŧ", Xlate.Translate("Bad Request", 666, m_db.ConnectionString));
        }

        [Theory]
        [InlineData("weekly backup", "2 Weeks on Monday, Friday")]
        [InlineData("monthly backup", "1 Month on the first weekday")]
        [InlineData("once", "&nbsp;")]
        [InlineData("no such schedule", "")]
        public void SchedulerRecurrenceLabel(string rowDesc, string expected)
        {
            NewRequest(null, new StringWriter()); // French has no rows for these: English
            Assert.Equal(expected, new SchedulerRecurrence("123456789012", rowDesc).GetSchedulerRecurrenceLabel());
        }

        private class FailingHandler : JsonErrorReportingHandler
        {
            private readonly bool m_assertionFails;
            public FailingHandler(bool assertionFails) { m_assertionFails = assertionFails; }
            public override bool IsReusable { get { return false; } }

            protected override void DoProcessRequest(HttpContextBase context)
            {
                Contract.Assert(!m_assertionFails, "no body");
                throw new IOException("disk full");
            }
        }

        [Theory]
        [InlineData(true, 400, "Requête incorrecte", "The request was invalid: no body")]
        [InlineData(false, 500, "Error", "There was a problem on the server: disk full")]
        public void HandlerReportsAnExceptionAsJson(bool assertionFails, int status, string description, string message)
        {
            StringWriter output = new StringWriter();
            HttpContext context = NewRequest(null, output);

            new FailingHandler(assertionFails).ProcessRequest(context);

            Assert.Equal(status, context.Response.StatusCode);
            Assert.Equal(description, context.Response.StatusDescription);
            JObject json = JObject.Parse(output.ToString());
            Assert.False((bool)json["success"]);
            Assert.Equal(message, (string)json["msg"]);
        }
    }
}
