/*
 * Drives the SOAP event receiver web service with events deserialized from XML, the same way the
 * service itself reads them. An in-progress event must create a progress row. A finished event for
 * the same process instance must then replace that row with a history row, an alert and
 * application event records.
 */
using System.IO;
using System.Xml.Serialization;
using Pridavex.SB.VSAInterop.EventReceiver;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Events
{
    [Collection("Agent events")]
    public class EventReceiverTests : ResetTests<AgentEvents>
    {
        public EventReceiverTests(AgentEvents vsa) : base(vsa) { }

        /// <summary>The receivedEvent parameter of the SOAP ReceiveEvent call, read as the web service reads it.</summary>
        private static Event Soap(string eventType, string properties)
        {
            // The properties are inserted into EventPropertyList unescaped, so callers pass
            // already-built NameValuePair elements containing plain text values.
            string xml = @"<receivedEvent xmlns=""http://localhost"">
                <EventType>" + eventType + @"</EventType><EventDate>2026-12-10T12:00:00Z</EventDate><EventSummary>agent event</EventSummary>
                <AgentGuid>1201</AgentGuid><SourceVersion>1.0.0.0</SourceVersion><EventPropertyList>" + properties + @"</EventPropertyList>
            </receivedEvent>";
            // The root element name and namespace are overridden to match the XML above; without
            // this, XmlSerializer would expect the Event type's default root and reject the
            // document.
            return (Event)new XmlSerializer(typeof(Event), new XmlRootAttribute("receivedEvent") { Namespace = "http://localhost" })
                .Deserialize(new StringReader(xml));
        }

        private static string Pair(string name, string value)
        {
            return "<NameValuePair><Name>" + name + "</Name><Value>" + value + "</Value></NameValuePair>";
        }

        [Fact]
        public void AnAgentsEventsAreRecordedAndMoveItsBackupFromInProgressToFinishedWithAnAlert()
        {
            var service = new EventReceiverWebService();
            // The same processInstance value is sent in both events, which links the finished
            // event to the in-progress row.
            string job = Pair("processInstance", "6f9619ff-8b86-d011-b42d-00c04fc964ff");

            Assert.Equal("Success", service.ReceiveEvent(Soap(AgentEvents.InProgress, Pair("totalDataSentBytes", "1000") + Pair("percentComplete", "25") + job)));
            // With no prior row, the in-progress event is recorded as a Backup with startType
            // Retry, carrying its byte count and percentage. WaitForRows is given the expected row
            // count of 1.
            Assert.Equal(new[] { "1201|Backup|Retry|1000|25|6f9619ff-8b86-d011-b42d-00c04fc964ff" },
                m_site.WaitForRows("SELECT CONVERT(varchar(26), agentGuid), jobType, startType, currentDataTransferredBytes, percentComplete, processInstance FROM solmezaProgress", 1));

            Assert.Equal("Success", service.ReceiveEvent(Soap(AgentEvents.Finished,
                Pair("totalDataSentBytes", "4000") + Pair("status", "Success") + Pair("exceptionCount", "0") + Pair("taskId", "7") + job)));
            string[] history = m_site.WaitForRows("SELECT id, CONVERT(varchar(26), agentGuid), jobType, status, totalDataTransferredBytes, taskId FROM solmezaHistory", 1);
            Assert.Single(history);
            // The history id is generated by the database, so only the part of the row after the
            // id is compared.
            Assert.EndsWith("|1201|Backup|Success|4000|7", history[0]);
            Assert.Empty(m_site.Rows("SELECT agentGuid FROM solmezaProgress"));
            // The alert for agent 1201 refers to the new history row by its id, which is taken
            // from the first field of that row.
            Assert.Equal(new[] { "1101|solmezaHistoryId=" + history[0].Split('|')[0] }, m_site.Alerts("1201", 1));
            // Ordering by eventDate and then eventType fixes the order of the two application
            // events so the array comparison is stable.
            Assert.Equal(new[] { "18962d9c-a3c3-49c8-a473-c668fc70a93b|1201", "a752c27f-cc73-4887-94e1-7e9294626523|1201" },
                m_site.Rows("SELECT eventType, CONVERT(varchar(26), agentGuid) FROM applicationEvents ORDER BY eventDate, eventType"));
        }
    }
}
