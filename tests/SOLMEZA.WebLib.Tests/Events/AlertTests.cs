/*
 * Checks alerts built from an agent's solmezaAlertResponse rows. Backup-completed alerts are
 * posted and the newest XML record in the alert folder is read back. An agent's alert settings are
 * also described for the admin log inside a constructed HttpContext carrying a session cookie. The
 * constructor adds script, alert and response rows on top of the fixture's data; only agent 1201
 * gets response rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using SOLMEZA.WebLib.Alerts;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Events
{
    [Collection("Agent events")]
    public class AlertTests : ResetTests<AgentEvents>, IDisposable
    {
        public AlertTests(AgentEvents vsa) : base(vsa)
        {
            // Agent 1201 gets three response rows: registration 1101 mails a list with a duplicate
            // name and runs script 77 on 1202, 1102 only creates a ticket, and 1120 has NULL mail
            // and script fields. The 250 GB threshold feeds the storage alert's description.
            vsa.Hermes.Db.Execute(@"
                UPDATE machNameTab SET displayName = 'pc2.g' WHERE agentGuid = 1202;
                INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (77, 'Notify');
                INSERT INTO solmezaAlert (alertRegistrationId, name) VALUES (1101, 'complete');
                INSERT INTO solmezaAlert (alertRegistrationId, name) VALUES (1102, 'exceptions');
                INSERT INTO solmezaAlert (alertRegistrationId, name) VALUES (1120, 'storage');
                UPDATE solmezaAgentSettings SET usageWarningThreshholdInGB = 250 WHERE agentGuid = 1201;
                INSERT INTO solmezaAlertResponse (agentGuid, alertRegistrationId, createAlarm, createTicket, createEmail, emailToList, runScript, runScriptId, runScriptOnAgentGuid)
                    VALUES (1201, 1101, 1, 0, 1, 'ann,bob,ann', 1, 77, 1202);
                INSERT INTO solmezaAlertResponse (agentGuid, alertRegistrationId, createAlarm, createTicket, createEmail, emailToList, runScript, runScriptId, runScriptOnAgentGuid)
                    VALUES (1201, 1102, 0, 1, 0, 'ann', 0, 0, 0);
                INSERT INTO solmezaAlertResponse (agentGuid, alertRegistrationId, createAlarm, createTicket, createEmail, emailToList, runScript, runScriptId, runScriptOnAgentGuid)
                    VALUES (1201, 1120, 0, 0, 0, NULL, 0, NULL, NULL);");
        }

        public void Dispose()
        {
            // Clears the context set by the description test so it does not carry over into later
            // tests.
            HttpContext.Current = null;
        }

        /// <summary>The alert is raised as the agent's response settings in solmezaAlertResponse ask: each admin mailed once, no mail
        /// when mailing is off; an agent with no settings gets an alert that asks for nothing.</summary>
        [Theory]
        [InlineData("1201", 1101, "createAlarm=true|createTicket=false|runScriptId=77|runScriptOnAgentGuid=1202|emailToList=ann,bob")]
        [InlineData("1201", 1102, "createAlarm=false|createTicket=true|runScriptId=0|runScriptOnAgentGuid=|emailToList=")]
        [InlineData("1202", 1101, "createAlarm=false|createTicket=false|runScriptId=0|runScriptOnAgentGuid=|emailToList=")]
        public void AnAlertCarriesTheAgentsResponseSettings(string agentGuid, int alertRegistrationId, string expected)
        {
            // Registration 1101 selects BackupCompletedAlert; any other value selects the alert
            // for backups with exceptions. Agent 1202 has no response rows, so its alert asks for
            // nothing.
            SolmezaAlert alert = alertRegistrationId == 1101 ? new BackupCompletedAlert(agentGuid, 5) : (SolmezaAlert)new BackupCompletedWithExceptionsAlert(agentGuid, 5, "x");
            Assert.True(alert.Post().Success);

            string folder = global::Tests.Shared.AlertRecords.Folder;
            // The file whose name sorts last is taken as the alert just posted.
            XElement posted = Directory.GetFiles(folder, "*.xml").OrderByDescending(f => f).Select(f => XElement.Load(f).Element("GeneralAlert")).First();
            // The two ids are written bare and the other attributes as name=value. For 1201/1101
            // the mail list comes out as "ann,bob", with the duplicate removed.
            Assert.Equal(agentGuid + "|" + alertRegistrationId + "|" + expected, string.Join("|", new[] { "agentGuid", "alertRegistrationId", "createAlarm", "createTicket",
                "runScriptId", "runScriptOnAgentGuid", "emailToList" }.Select(a => (a.StartsWith("agent") || a.StartsWith("alert") ? "" : a + "=") + (string)posted.Attribute(a))));
        }

        [Theory]
        [InlineData(1101, "Admin mary set alert Online Backup Complete, create alarm ON, create ticket OFF, send email to address(es) ann,bob,ann, run script Notify on pc2.g.")]
        [InlineData(1102, "Admin mary set alert Online Backup Completed with Exceptions, create alarm OFF, create ticket ON, send email OFF, run script OFF.")]
        [InlineData(1120, "Admin mary set alert Online Backup Storage Used 250 GB, create alarm OFF, create ticket OFF, send email OFF, run script OFF.")]
        public void TheAlertSettingsOfAnAgentAreDescribedForTheAdminLog(int alertRegistrationId, string expected)
        {
            // The session cookie matches the appSession row of the signed-in admin in the
            // fixture's data, which is how the description gets its admin name.
            var request = new HttpRequest("", "http://localhost/SOLMEZA/ASPx/handler.ashx", "");
            request.Cookies.Add(new HttpCookie("sessionId", "20000001"));
            // The application path and virtual path are set in the AppDomain before the
            // HttpContext is built.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(request, new HttpResponse(new StringWriter()));

            // Unlike the posted alert, the description keeps the stored mail list with its
            // duplicate, names the script and the display name of the agent it runs on, and puts
            // the threshold into the storage alert's name.
            Assert.Equal(expected, new SolmezaAlertDescriber("1201", alertRegistrationId).Description);
        }
    }
}
