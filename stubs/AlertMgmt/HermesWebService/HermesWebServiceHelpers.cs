// Stands in for Pridavex.Commons.Utility.HermesWebService.HermesWebServiceHelpers, which Alert.Post reaches by reflection to
// hand an alert to the VSA alert engine through Hermes. The call is taken here: each posted alert is recorded as one XML
// file in <temp folder>/Pridavex.AlertMgmt/ (the payload inside a HermesDuplexCall element naming the call).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Pridavex.AlertMgmt;

namespace Pridavex.Commons.Utility.HermesWebService
{
    public static class HermesWebServiceHelpers
    {
        private static string AlertFolder
        {
            get { return Environment.GetEnvironmentVariable("ALERTMGMT_DIR") ?? Path.Combine(Path.GetTempPath(), "Pridavex.AlertMgmt"); }
        }

        public static string CreateHermesDataPayload(Alert alert)
        {
            return new XElement("GeneralAlert",
                new XAttribute("alertRegistrationId", alert.AlertRegistrationId),
                new XAttribute("agentGuid", alert.AgentGuid ?? ""),
                new XAttribute("createAlarm", alert.CreateAlarm),
                new XAttribute("createTicket", alert.CreateTicket),
                new XAttribute("runScriptId", alert.RunScriptId),
                new XAttribute("runScriptOnAgentGuid", alert.RunScriptOnAgentGuid ?? ""),
                new XAttribute("emailToList", alert.EmailToList ?? ""),
                alert.AlertTemplateParameters.Select(p => new XElement("Parameter", new XAttribute("name", p.Key), p.Value))
            ).ToString();
        }

        public static string[] makeHermesDuplexCall(string payload, string transaction, string operation, string handler, int priority, int appSessionId)
        {
            Directory.CreateDirectory(AlertFolder);
            string file = Path.Combine(AlertFolder, string.Format("{0:yyyyMMddHHmmssfff}-{1:N}.xml", DateTime.UtcNow, Guid.NewGuid()));
            new XElement("HermesDuplexCall",
                new XAttribute("transaction", transaction),
                new XAttribute("operation", operation),
                new XAttribute("handler", handler),
                new XAttribute("priority", priority),
                new XAttribute("appSessionId", appSessionId),
                new XAttribute("time", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)),
                XElement.Parse(payload)
            ).Save(file);
            return new[] { "SUCCESS", new XElement("Recorded", file).ToString() };
        }
    }
}
