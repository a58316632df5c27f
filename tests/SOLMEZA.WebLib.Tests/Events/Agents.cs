using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Pridavex.SB.VSAInterop.EventReceiver;
using Pridavex.Utility.ConnectionString;
using SOLMEZA.WebLib.Tests.Scheduler;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Events
{
    /// <summary>
    /// The SQL Server and Hermes stand-ins with the module's schema and data (its applicationEventHandlers rows), reset for
    /// each test: agents 1201 (continuous backup off), 1202 (continuous backup on, profile P), mary signed in (session 20000001).
    /// Events are made as an agent sends them, handed to the handlers the event receiver loads from applicationEventHandlers,
    /// and posted alerts are read back from the alert-engine stand-in's records.
    /// </summary>
    public class AgentEvents : IResetFixture, IDisposable
    {
        /// <summary>
        /// Event type GUIDs as Make and Handler take them; Handler resolves them through
        /// applicationEventHandlers.
        /// </summary>
        public const string InProgress = "18962D9C-A3C3-49c8-A473-C668FC70A93B", Finished = "A752C27F-CC73-4887-94E1-7E9294626523",
            CdpUpdate = "5E78A618-DF5B-4f56-941F-72068D946ADE";
        public readonly HermesStandIn Hermes = new HermesStandIn();
        /// <summary>
        /// global:: is needed because inside this namespace Tests.Shared would resolve below
        /// SOLMEZA.WebLib.Tests.
        /// </summary>
        private readonly string m_alerts = global::Tests.Shared.AlertRecords.Folder;
        private string[] m_oldAlerts;

        public void Dispose()
        {
            Hermes.Dispose();
        }

        public void Reset()
        {
            // Set on every reset because the connection string is one static setting other test
            // classes may change.
            ConnectionFactory.ConnectionString = Hermes.Db.ConnectionString;
            // Alert files existing now are remembered; PostedAlerts reports only files added after
            // this.
            m_oldAlerts = Directory.Exists(m_alerts) ? Directory.GetFiles(m_alerts) : new string[0];
            // The session expires an hour after the reset, so session 20000001 stays valid for the
            // test.
            Hermes.Db.Execute(@"
                DELETE FROM administrators; DELETE FROM adminIdTab; DELETE FROM appSession; DELETE FROM machNameTab; DELETE FROM scriptIdTab;
                DELETE FROM scriptAssignment; DELETE FROM scriptPromptVars; DELETE FROM Hermes.Event; DELETE FROM solmezaJobQueue;
                DELETE FROM solmezaAgentSettings; DELETE FROM solmezaProfileAssignment; DELETE FROM solmezaProgress; DELETE FROM solmezaHistory;
                DELETE FROM solmezaError; DELETE FROM solmezaAlert; DELETE FROM solmezaAlertResponse; DELETE FROM applicationEvents;
                INSERT INTO administrators (adminName, firstName, lastName, adminType, lastAdminScopeStr, partitionStr) VALUES ('mary', 'Mary', 'Master', 2, 'Master', '1');
                INSERT INTO adminIdTab (adminId, adminName) VALUES (10, 'mary');
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000001, 10, 100, '1', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (1201, 'pc1', 'g');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (1202, 'pc2', 'g');
                INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (1159, 'SOLMEZAUninstallCDP');
                INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (1160, 'KOBCDPBackup');
                INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (1161, 'SOLMEZAHotfixCDP');
                INSERT INTO solmezaAgentSettings (agentGuid, installState, awsSessionKey, cdpEnabled) VALUES (1201, 'Installed', 'k1201', 0);
                INSERT INTO solmezaAgentSettings (agentGuid, installState, awsSessionKey, cdpEnabled) VALUES (1202, 'Installed', 'k1202', 1);
                INSERT INTO solmezaProfileAssignment (agentGuid, profileGuid) VALUES (1202, '00000000-0000-0000-0000-000000000001');");
        }

        /// <summary>An event as an agent sends it: its type, agent, source version and name=value properties (a name may repeat).</summary>
        public static Event Make(string eventType, string agentGuid, params string[] properties)
        {
            var e = new Event { EventType = new Guid(eventType), EventDate = DateTime.UtcNow, EventSummary = "agent event", AgentGuid = agentGuid, SourceVersion = "1.0.0.0" };
            foreach (string p in properties)
            {
                // Split at the first '=', so a value may itself hold '=':
                // "errorDetails={\"a\":\"b=c\"}" gives the name errorDetails; a property without
                // '=' makes Substring throw.
                e.EventPropertyList.Add(new NameValuePair(p.Substring(0, p.IndexOf('=')), p.Substring(p.IndexOf('=') + 1)));
            }
            return e;
        }

        /// <summary>The handler the event receiver loads for the event type (from its applicationEventHandlers row).</summary>
        public static IEventHandler Handler(string eventType)
        {
            // Single throws unless exactly one handler is registered for the type.
            return new EventHandlerTable(new EventHandlerDatabaseReader()).GetEventHandlerList(new Guid(eventType)).Single();
        }

        public string[] Rows(string sql) => Hermes.Db.Rows(sql);

        public string[] WaitForRows(string sql, int expected) => WebRequests.WaitFor(expected, () => Rows(sql));

        /// <summary>The alerts posted for the agent since the reset, as the alert-engine stand-in recorded them:
        /// "registrationId|param=value|...", oldest first; waits up to 20 s for as many as expected.</summary>
        public string[] Alerts(string agentGuid, int expected = 0) => WebRequests.WaitFor(expected, () => PostedAlerts(agentGuid));

        private string[] PostedAlerts(string agentGuid)
        {
            if (!Directory.Exists(m_alerts))
            {
                return new string[0];
            }
            // Parameter values are trimmed of surrounding whitespace before they are joined.
            return Directory.GetFiles(m_alerts).Except(m_oldAlerts).OrderBy(f => f)
                .Select(f => XElement.Load(f).Element("GeneralAlert"))
                .Where(a => (string)a.Attribute("agentGuid") == agentGuid)
                .Select(a => string.Join("|", new[] { (string)a.Attribute("alertRegistrationId") }
                    .Concat(a.Elements("Parameter").Select(p => (string)p.Attribute("name") + "=" + p.Value.Trim()))))
                .ToArray();
        }
    }

    [CollectionDefinition("Agent events")]
    public class AgentEventsCollection : ICollectionFixture<AgentEvents>
    {
    }
}
