// Stands in for the VSA alert engine (Pridavex.AlertMgmt) that Pridavex.SB.VSAInterop.Alert.Alert reaches by reflection:
// it builds the alert object the caller fills with template parameters; the Hermes helper stand-in posts and records it.
using System.Collections.Generic;

namespace Pridavex.AlertMgmt
{
    public enum AlertStatus
    {
        Enabled
    }

    /// <summary>An alert being made: who raises it, what it asks for, and its template parameters.</summary>
    public class Alert
    {
        public int AlertRegistrationId { get; set; }
        public string AgentGuid { get; set; }
        public bool CreateAlarm { get; set; }
        public bool CreateTicket { get; set; }
        public int RunScriptId { get; set; }
        public string RunScriptOnAgentGuid { get; set; }
        public string EmailToList { get; set; }
        public Dictionary<string, string> AlertTemplateParameters { get; private set; }

        public Alert()
        {
            AlertTemplateParameters = new Dictionary<string, string>();
        }
    }

    public static class AlertUtil
    {
        public static Alert CreateSystemAlert(int alertRegistrationId, int runScriptId, string runScriptOnAgentGuid, string emailToList)
        {
            return new Alert { AlertRegistrationId = alertRegistrationId, RunScriptId = runScriptId, RunScriptOnAgentGuid = runScriptOnAgentGuid, EmailToList = emailToList };
        }

        public static Alert CreateAgentAlert(int alertRegistrationId, string agentGuid, bool createAlarm, bool createTicket,
            int runScriptId, string runScriptOnAgentGuid, string emailToList)
        {
            return new Alert
            {
                AlertRegistrationId = alertRegistrationId, AgentGuid = agentGuid, CreateAlarm = createAlarm, CreateTicket = createTicket,
                RunScriptId = runScriptId, RunScriptOnAgentGuid = runScriptOnAgentGuid, EmailToList = emailToList
            };
        }

        /// <summary>The stand-in keeps no per-agent alert switch: alerts are on for every agent.</summary>
        public static AlertStatus GetAlertStatus(string agentGuid)
        {
            return AlertStatus.Enabled;
        }
    }

    public static class AlertHelpers
    {
        public static void AddTemplateParameter(Dictionary<string, string> parameters, string name, string value)
        {
            parameters[name] = value;
        }
    }
}
