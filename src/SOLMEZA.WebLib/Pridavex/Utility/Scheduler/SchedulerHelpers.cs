using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using Pridavex.Utility.HermesWebService;

namespace Pridavex.Utility.Scheduler
{
    /// <summary>
    /// Builds the DataObject/DataRecord payloads for EventScheduler operations and posts them
    /// through HermesWebServiceHelpers. The first result string is the task id, or a SysError that
    /// parseAndReturnResultErrorMessage can read.
    /// </summary>
    public class SchedulerHelpers
    {
        /// <summary>
        /// Create a scheduler entry for a script to execute at a certain recurrence
        /// </summary>
        /// <param name="schedulerData">JSON structure containing the recurrance structure data.
        /// Use "null" or an empty string "" for the schedulerData parameter
        /// when you want to is no recurrence structure and instead your
        /// "taskEndPointData" parameter is required</param>
        /// <param name="scriptId">Id of the script the Agent will execute</param>
        /// <param name="scriptName">name of the script being executed</param>
        /// <param name="agentGuid">agentGuid for the agent that will be executing the script</param>
        /// <param name="sessionAdminId">ID of the Admin making the request</param>
        /// <param name="currAppSessionId">the session id of the calling page</param>
        /// <param name="resultsArray">returns the scheduled task ID</param>
        public void createScheduleForAgent(string schedulerData, long scriptId, string scriptName, string agentGuid, int sessionAdminId, int currAppSessionId, out string[] resultsArray)
        {
            // A schedulerData of null, "" or "null" makes the payload RunOnceRunNow=Y instead of
            // carrying recurrence fields.
            XmlDocument doc = buildDataPayloadForScriptDoc(schedulerData, scriptId, scriptName, agentGuid, sessionAdminId);

            // Here the adminId form field is VSAContextWrapper.User.Id, and sessionAdminId goes
            // only into the payload. The other calls send sessionAdminId in both places.
            resultsArray = new HermesWebServiceHelpers().makeHermesDuplexCall(doc, "EventScheduler", "ScheduleAgentProc", "EventScheduler",
                0, currAppSessionId, VSAContextWrapper.User.Id, VSAContextWrapper.Session.PartitionId);
        }

        public string createScheduleForAgent(string schedulerData, long scriptId, string scriptName, string agentGuid, int sessionAdminId, int currAppSessionId)
        {
            string[] resultsArray;
            createScheduleForAgent(schedulerData, scriptId, scriptName, agentGuid, sessionAdminId, currAppSessionId, out resultsArray);
            // Throws IndexOutOfRangeException when the reply root has no element children.
            return resultsArray[0];
        }

        /// <summary>
        /// Create a scheduler entry for a script to execute on all Agents in the MachChecks table
        /// </summary>
        /// <param name="schedulerData">JSON structure containing the recurrance structure data.
        /// Use "null" or an empty string "" for the schedulerData parameter
        /// when you want to is no recurrence structure and instead your
        /// "taskEndPointData" parameter is required</param>
        /// <param name="scriptId">Id of the script the Agent will execute</param>
        /// <param name="scriptName">name of the script being executed</param>
        /// <param name="sessionAdminId">ID of the Admin making the request</param>
        /// <param name="currAppSessionId">the session id of the calling page</param>
        /// <param name="resultsArray">returns the scheduled task ID</param>
        public void createScheduleForAgentsInMachChecksTable(string schedulerData, long scriptId, string scriptName, int sessionAdminId, int currAppSessionId, out string[] resultsArray)
        {
            XmlDocument doc = buildDataPayloadForScriptDoc(schedulerData, scriptId, scriptName, null, sessionAdminId);

            // Handler "System" instead of "EventScheduler". With a null agentGuid the payload has
            // no agentGuid field.
            resultsArray = new HermesWebServiceHelpers().makeHermesDuplexCall(doc, "EventScheduler", "ScheduleAgentProc", "System",
                0, currAppSessionId, sessionAdminId, VSAContextWrapper.Session.PartitionId);
            }

        public string createScheduleForAgentsInMachChecksTable(string schedulerData, long scriptId, string scriptName, int sessionAdminId, int currAppSessionId)
        {
            string[] resultsArray;
            createScheduleForAgentsInMachChecksTable(schedulerData, scriptId, scriptName, sessionAdminId, currAppSessionId, out resultsArray);
            return resultsArray[0];
        }
        /// <summary>
        /// allow caller to schedule a task using a hermes endpoint and execute it on an Agent
        /// </summary>
        /// <param name="schedulerData">JSON structure containing the recurrance structure data.
        /// Use "null" or an empty string "" for the schedulerData parameter
        /// when you want to is no recurrence structure and instead your
        /// "taskEndPointData" parameter is required</param>
        /// <param name="agentGuid">agentGuid for the agent that will be executing the script</param>
        /// <param name="sessionAdminId">ID of the Admin making the request</param>
        /// <param name="currAppSessionId">the session id of the calling page</param>
        /// <param name="taskRowDesc">Description of the Task for the task list</param>
        /// <param name="taskEndPoint">hermes endpoint of operation to perform</param>
        /// <param name="taskEndPointData">any required data necessary to perform the operation. This string
        /// will be embeded into the attribute label 'TaskData' and must contain any additional xml data required
        /// by the operation being called. See method buildDataPayloadForHermesEndpoint for details on this data
        /// parameter</param>
        /// <returns>task ID of row added into scheduleTasks table</returns>
        public string scheduleTaskOnAgent(string schedulerData, string agentGuid, int sessionAdminId, int currAppSessionId,
            string taskRowDesc, string taskEndPoint, string taskEndPointData)
        {
            XmlDocument doc = buildDataPayloadForHermesEndpointDoc(schedulerData, taskRowDesc, taskEndPoint, taskEndPointData, agentGuid, sessionAdminId);

            string[] resultsArray = new HermesWebServiceHelpers().makeHermesDuplexCall(doc, "EventScheduler", "ScheduleAgentTask", "EventScheduler",
                0, currAppSessionId, sessionAdminId, VSAContextWrapper.Session.PartitionId);

            return resultsArray[0];
        }

        /// <summary>
        /// allow end user caller to schedule a task using a hermes endpoint and execute it on an Agent
        /// </summary>
        /// <param name="schedulerData">JSON structure containing the recurrance structure data.
        /// Use "null" or an empty string "" for the schedulerData parameter
        /// when you want to is no recurrence structure and instead your
        /// "taskEndPointData" parameter is required</param>
        /// <param name="agentGuid">agentGuid for the agent that will be executing the script</param>
        /// <param name="sessionAdminId">ID of the Admin making the request</param>
        /// <param name="currAppSessionId">the session id of the calling page</param>
        /// <param name="taskRowDesc">Description of the Task for the task list</param>
        /// <param name="taskEndPoint">hermes endpoint of operation to perform</param>
        /// <param name="taskEndPointData">any required data necessary to perform the operation. This string
        /// will be embeded into the attribute label 'TaskData' and must contain any additional xml data required
        /// by the operation being called. See method buildDataPayloadForHermesEndpoint for details on this data
        /// parameter</param>
        /// <returns>task ID of row added into scheduleTasks table</returns>
        public string scheduleTaskOnAgentFromEndUser(string schedulerData, string agentGuid, int sessionAdminId, int currAppSessionId,
            string taskRowDesc, string taskEndPoint, string taskEndPointData)
        {
            XmlDocument doc = buildDataPayloadForHermesEndpointDoc(schedulerData, taskRowDesc, taskEndPoint, taskEndPointData, agentGuid, sessionAdminId);

            // Same as scheduleTaskOnAgent, except that agentGuid is also sent as a form field
            // alongside the payload.
            string[] resultsArray = new HermesWebServiceHelpers().makeHermesDuplexCall(doc, "EventScheduler", "ScheduleAgentTask", "EventScheduler",
                0, currAppSessionId, sessionAdminId, VSAContextWrapper.Session.PartitionId, agentGuid);

            return resultsArray[0];
        }

        /// <summary>
        /// allow caller to schedule a task using a hermes endpoint and execute it on all Agents in the machChecks table
        /// </summary>
        /// <param name="schedulerData">JSON structure containing the recurrance structure data.
        /// Use "null" or an empty string "" for the schedulerData parameter
        /// when you want to is no recurrence structure and instead your
        /// "taskEndPointData" parameter is required</param>
        /// <param name="sessionAdminId">ID of the Admin making the request</param>
        /// <param name="currAppSessionId">the session id of the calling page</param>
        /// <param name="taskRowDesc">Description of the Task for the task list</param>
        /// <param name="taskEndPoint">hermes endpoint of operation to perform</param>
        /// <param name="taskEndPointData">any required data necessary to perform the operation. This string
        /// will be embeded into the attribute label 'TaskData' and must contain any additional xml data required
        /// by the operation being called. See method buildDataPayloadForHermesEndpoint for details on this data
        /// parameter</param>
        /// <returns>task ID of row added into scheduleTasks table</returns>
        public string scheduleTaskForAgentsInMachChecksTable(string schedulerData, int sessionAdminId, int currAppSessionId,
            string taskRowDesc, string taskEndPoint, string taskEndPointData)
        {
            // A null agentGuid leaves the agentGuid field out of the payload.
            XmlDocument doc = buildDataPayloadForHermesEndpointDoc(schedulerData, taskRowDesc, taskEndPoint, taskEndPointData, null, sessionAdminId);

            string[] resultsArray = new HermesWebServiceHelpers().makeHermesDuplexCall(doc, "EventScheduler", "ScheduleAgentTask", "EventScheduler",
                0, currAppSessionId, sessionAdminId, VSAContextWrapper.Session.PartitionId);

            return resultsArray[0];
        }


        /// <summary>
        /// Creates a Data Record payload used by ScheduleAgentProc Service
        /// </summary>
        /// <param name="schedulerData">JSON structure containing the recurrance structure data</param>
        /// <param name="scriptId"> script to be executed</param>
        /// <param name="scriptName">name of the script to be executed</param>
        /// <param name="agentGuid">agent to execute the script on. Pass null if scheduling script on agents in machChecks table</param>
        /// <param name="sessionAdminId">ID of the single user or external app acting as a single user</param>
        /// <returns>xml data payload string built from the passed in values</returns>
        public XmlDocument buildDataPayloadForScriptDoc(string schedulerData, long scriptId, string scriptName, string agentGuid, int sessionAdminId)
        {
            // The non-null scriptId selects the ScriptId/ScriptName fields. The null endpoint
            // arguments are skipped.
            return this.buildDataPayloadDoc(schedulerData, scriptId, scriptName, null, null, null, agentGuid, sessionAdminId);
        }

        [Obsolete("Use buildDataPayloadForScriptDoc which uses Xml libraries to ensure valid data")]
        public string buildDataPayloadForScript(string schedulerData, long scriptId, string scriptName, string agentGuid, int sessionAdminId)
        {
            return this.buildDataPayload(schedulerData, scriptId, scriptName, null, null, null, agentGuid, sessionAdminId);
        }



        /// <summary>
        /// Creates a Data Record payload used by ScheduleAgentTaks Service
        /// </summary>
        /// <param name="schedulerData">JSON structure containing the recurrance structure data. Use "null" or an empty string "" for the schedulerData parameter
        /// when you want to is no recurrence structure and instead your "taskEndPointData" parameter is required</param>
        /// <param name="taskRowDesc">Description of the Task for the task list</param>
        /// <param name="taskEndPoint">hermes endpoint of operation to perform</param>
        /// <param name="taskEndPointData">any required data necessary to perform the operation. This string
        /// will be embeded into the attribute label 'TaskData' and must contain any additional xml data required
        /// by the operation being called. See the examples below for details on this data parameter</param>
        /// <param name="agentGuid">agent to execute the Hermes Command on. Pass null if scheduling a command on all agents in machChecks table</param>
        /// <param name="sessionAdminId">ID of the single user or external app acting as a single user</param>
        /// <returns>xml data payload string built from the passed in values</returns>
        /// <example>
        /// buildDataPayloadForHermesEndpoint(schedulerData, "1. Test Agent Create Procedure", "LocalSocketPermanentLink", "&lt;StartNewProcess&gt;&lt;exePath&gt;\Program Files\Pridavex\Agent\KPending.exe&lt;exePath&gt;&lt;cmdArg&gt;1 1 100 0&lt;/cmdArg&gt;&lt;/StartNewProcess&gt;", null, 0);
        /// </example>
        /// <example>
        /// buildDataPayloadForHermesEndpoint(schedulerData, "2. Test Agent VSA Paging", "LocalSocketTempLink", "&lt;Request&gt;&lt;Parameters&gt;&lt;Operation&gt;SendServiceControlToAgent&lt;/Operation&gt;&lt;ControlCode&gt;300&lt;/ControlCode&gt;&lt;DestAgentId&gt;&lt;agentDestGuid&gt;...&lt;/agentDestGuid&gt;&lt;/DestAgentId&gt;&lt;/Parameters&gt;&lt;/Request&gt;", null, 0);
        /// </example>
        public XmlDocument buildDataPayloadForHermesEndpointDoc(string schedulerData, string taskRowDesc, string taskEndPoint, string taskEndPointData, string agentGuid, int sessionAdminId)
        {
            // The null scriptId means no ScriptId or ScriptName fields are written.
            return this.buildDataPayloadDoc(schedulerData, null, null, taskRowDesc, taskEndPoint, taskEndPointData, agentGuid, sessionAdminId);
        }

        [Obsolete("Use buildDataPayloadForHermesEndpointDoc which uses Xml libraries to ensure valid data")]
        public string buildDataPayloadForHermesEndpoint(string schedulerData, string taskRowDesc, string taskEndPoint, string taskEndPointData, string agentGuid, int sessionAdminId)
        {
            return this.buildDataPayload(schedulerData, null, null, taskRowDesc, taskEndPoint, taskEndPointData, agentGuid, sessionAdminId);
        }

        private XmlDocument buildDataPayloadDoc(string schedulerData, long? scriptId, string scriptName, string taskRowDesc, string taskEndPoint, string taskEndPointData, string agentGuid, int sessionAdminId)
        {
            XmlDocument doc = new XmlDocument();

            // Every element is made in this namespace. The children reuse objNode.NamespaceURI, so
            // they serialize without prefixes under the one default xmlns.
            XmlElement objNode = doc.CreateElement("DataObject", "http://www.pridavex.com/vsa/2008/09/PresentationServices");
            doc.AppendChild(objNode);

            XmlElement recordNode = doc.CreateElement("DataRecord", objNode.NamespaceURI);
            objNode.AppendChild(recordNode);

            // SessionAdminId is always the first field. The others follow in this fixed order,
            // with the scheduler fields last.
            AppendNameValuePair(doc, recordNode, "SessionAdminId", sessionAdminId.ToString());
            if (scriptId.HasValue)
            {
                string proceduresAgentId = scriptId.ToString().Replace("s", "");
                AppendNameValuePair(doc, recordNode, "ScriptId", proceduresAgentId);
                AppendNameValuePair(doc, recordNode, "ScriptName", scriptName);
            }

            // An empty string counts as absent, the same as null.
            if (!string.IsNullOrEmpty(agentGuid))
            {
                AppendNameValuePair(doc, recordNode, "agentGuid", agentGuid);
            }

            if (!string.IsNullOrEmpty(taskRowDesc))
            {
                AppendNameValuePair(doc, recordNode, "TaskRowDesc", taskRowDesc);
            }

            if (!string.IsNullOrEmpty(taskEndPoint))
            {
                AppendNameValuePair(doc, recordNode, "TaskEndPoint", taskEndPoint);
            }

            if (!string.IsNullOrEmpty(taskEndPointData))
            {
                AppendNameValuePair(doc, recordNode, "TaskData", taskEndPointData);
            }

            // The literal text "null" is included because a JSON null arrives as that string.
            if (string.IsNullOrEmpty(schedulerData) || schedulerData == "null")
            {
                AppendNameValuePair(doc, recordNode, "RunOnceRunNow", "Y");
            }
            else
            {
                // For {"startTime":"10:30","recurrenceType":"ONCE"} this yields the pairs "
                // startTime : 10:30 " and " recurrenceType : ONCE ".
                string[] rawPairs = this.buildSchedulerDataArray(schedulerData);
                foreach (string pair in rawPairs)
                {
                    string[] nameValue = pair.Split(':');
                    // Pieces without a colon, such as a blank left by whitespace, are dropped.
                    // Repeated names each get their own DataField.
                    if (nameValue.Length == 2)
                    {
                        AppendNameValuePair(doc, recordNode, nameValue[0].Trim(), nameValue[1].Trim());
                    }
                    else if (nameValue.Length > 2)
                    {
                        // Only the first colon separates name from value, so "startTime:10:30"
                        // gives name startTime and value "10:30".
                        AppendNameValuePair(doc, recordNode, nameValue[0].Trim(), String.Join(":", nameValue, 1, nameValue.Length - 1).Trim());
                    }
                }
            }
            return doc;
        }

        /// <summary>
        /// Writes &lt;DataField name="n"&gt;&lt;FieldValue value="v"/&gt;&lt;/DataField&gt;.
        /// SetAttribute escapes &amp;, &lt; and quotes, so TaskData can carry XML text as a value.
        /// </summary>
        private void AppendNameValuePair(XmlDocument doc, XmlElement node, string name, string value)
        {
            XmlElement nameNode = doc.CreateElement("DataField", node.NamespaceURI);
            nameNode.SetAttribute("name", name);

            node.AppendChild(nameNode);

            XmlElement valueNode = doc.CreateElement("FieldValue", node.NamespaceURI);
            valueNode.SetAttribute("value", value);

            nameNode.AppendChild(valueNode);
        }

        [Obsolete("Use buildDataPayloadDoc which uses Xml libraries to ensure valid data")]
        private string buildDataPayload(string schedulerData, long? scriptId, string scriptName, string taskRowDesc, string taskEndPoint, string taskEndPointData, string agentGuid, int sessionAdminId)
        {
            StringBuilder dataPayload = new StringBuilder("&lt;DataObject xmlns=\"http://www.pridavex.com/vsa/2008/09/PresentationServices\"&gt;&lt;DataRecord&gt;");
            dataPayload.Append(wrapField("SessionAdminId", sessionAdminId.ToString()));

            if (scriptId.HasValue)
            {
                string proceduresAgentId = scriptId.ToString().Replace("s", "");
                dataPayload.Append(wrapField("ScriptId", proceduresAgentId));
                dataPayload.Append(wrapField("ScriptName", scriptName));
            }

            if (!string.IsNullOrEmpty(agentGuid))
            {
                
                dataPayload.Append(wrapField("agentGuid", agentGuid));
            }

            if (!string.IsNullOrEmpty(taskRowDesc))
            {
                dataPayload.Append(wrapField("TaskRowDesc", taskRowDesc));
            }

            if (!string.IsNullOrEmpty(taskEndPoint))
            {
                dataPayload.Append(wrapField("TaskEndPoint", taskEndPoint));
            }

            if (!string.IsNullOrEmpty(taskEndPointData))
            {
                dataPayload.Append(wrapField("TaskData", taskEndPointData));
            }

            if (string.IsNullOrEmpty(schedulerData) || schedulerData == "null")
            {
                dataPayload.Append(wrapField("RunOnceRunNow", "Y"));
            }
            else
            {
                string[] rawPairs = this.buildSchedulerDataArray(schedulerData);
                foreach (string pair in rawPairs)
                {
                    string[] nameValue = pair.Split(':');
                    if (nameValue.Length == 2)
                    {
                        dataPayload.Append(wrapField(nameValue[0], nameValue[1]));
                    }
                    else if (nameValue.Length > 2)
                    {
                        dataPayload.Append(wrapField(nameValue[0], String.Join(":", nameValue, 1, nameValue.Length - 1)));
                    }
                }
            }


            dataPayload.Append("&lt;/DataRecord&gt;&lt;/DataObject&gt;");
            return dataPayload.ToString();
        }


        /// <summary>
        /// Returns a Dictionary of scheduler properties from the JSON structure containing the recurrance structure data
        /// </summary>
        /// <param name="schedulerData">JSON structure containing the recurrance structure data</param>
        /// <returns>a Dictionary of scheduler properties from the JSON structure</returns>
        public Dictionary<string, string> getSchedulerDataProperties(string schedulerData)
        {
            // A null schedulerData throws, and "" gives an empty dictionary. A name that appears
            // twice makes Add throw ArgumentException.
            Dictionary<string, string> schedulerProps = new Dictionary<string, string>();
            string[] rawPairs = this.buildSchedulerDataArray(schedulerData);
            foreach (string pair in rawPairs)
            {
                string[] nameValue = pair.Split(':');
                if (nameValue.Length == 2)
                {
                    schedulerProps.Add(nameValue[0].Trim(), nameValue[1].Trim());
                }
                else if (nameValue.Length > 2)
                {
                    schedulerProps.Add(nameValue[0].Trim(), String.Join(":", nameValue, 1, nameValue.Length - 1).Trim());
                }
            }
            return schedulerProps;
        }

        /// <summary>
        /// extract the message reason from the Results SysError
        /// </summary>
        /// <param name="errorResults">The SysError to parse</param>
        /// <returns>the error message</returns>
        public string parseAndReturnResultErrorMessage(string errorResults)
        {
            // 19 is the 18 characters of <SysError Message= plus the opening quote. For <SysError
            // Message="Agent offline"/> this returns "Agent offline". Without that marker, start
            // becomes 18 and the result is meaningless or Substring throws.
            int start = errorResults.IndexOf("<SysError Message=") + 19;
            int end = errorResults.IndexOf("\"", start);

            return errorResults.Substring(start, end - start);
        }

        /// <summary>
        /// wrap a datafield with the required tags
        /// </summary>
        /// <param name="fieldName">the name of the field you are wrapping</param>
        /// <param name="fieldValue">the value of the field you are wrapping</param>
        /// <returns>a valid data field Xml structure</returns>
        private string wrapField(string fieldName, string fieldValue)
        {
            StringBuilder wrappedField = new StringBuilder("&lt;DataField name=\"");
            wrappedField.Append(fieldName.Trim());
            wrappedField.Append("\"&gt;&lt;FieldValue value=\"");
            wrappedField.Append(fieldValue.Trim());
            wrappedField.Append("\"/&gt;&lt;/DataField&gt;");

            return wrappedField.ToString();
        }

        /// <summary>
        /// massage the scheduler data since the string value of it is a JSON structure
        /// </summary>
        /// <param name="schedulerData">The raw scheduler data to properly format</param>
        /// <returns>string array of name/value pairs separated by ':' characters</returns>
        private string[] buildSchedulerDataArray(string schedulerData)
        {
            // Quotes and braces become spaces rather than being removed, so names and values keep
            // padding that callers must Trim. Every comma splits, including one inside a value,
            // and a null schedulerData throws NullReferenceException.
            string data = schedulerData.Replace('"', ' ').Replace('{', ' ').Replace('}', ' ');

            string[] rawPairs = data.Trim().Split(',');

            return rawPairs;
        }
    }
}
