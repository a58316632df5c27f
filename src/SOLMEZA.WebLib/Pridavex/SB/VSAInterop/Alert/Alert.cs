/*
 * Builds an alert object from an alert-management assembly located by reflection, fills its
 * template parameters and posts it through a web-service helper that is also located by
 * reflection. The constructor asks the supplied response provider what actions to take, creates a
 * system alert when no agent guid is given and an agent alert otherwise, then applies the
 * name/value pairs. Post runs checks in order (server version, alert status, helper availability,
 * payload creation) before making the call, returning an AlertRequestResponse on success and
 * throwing it on failure. Types are found lazily by short name and cached in two static
 * HelperClasses instances shared by every Alert.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Pridavex.SB.VSAInterop.Utilities;

namespace Pridavex.SB.VSAInterop.Alert
{
    public class Alert
    {
        #region Members

        private string m_agentGuid;
        private int m_alertRegistrationId;
        private object m_alert;

        #endregion

        #region Helper Classes

        /// <summary>
        /// Maps a short type name to the Type found at namespace + "." + name, searching once per
        /// name and keeping the result.
        /// </summary>
        public class HelperClasses
        {
            string m_namespace;
            Dictionary<string, Type> m_typesByName = new Dictionary<string, Type>();

            public HelperClasses(string ns)
            {
                m_namespace = ns;
            }

            public Type this[string name]
            {
                get
                {
                    // Assigning through the setter caches whatever FindType returns, null
                    // included, so a missing type stays null on later reads without a new search
                    // until ClearCache is called.
                    if (!m_typesByName.ContainsKey(name))
                    {
                        // Do not replace the next line with refactored code
                        return this[name] = ReflectionUtilities.FindType(m_namespace + "." + name);
                    }

                    return m_typesByName[name];
                }
                set
                {
                    m_typesByName[name] = value;
                }
            }

            public void ClearCache()
            {
                m_typesByName.Clear();
            }
        }

        /// <summary>
        /// Static and shared by all alerts, so a cached lookup or a ClearCache on either one
        /// affects every instance.
        /// </summary>
        public static HelperClasses AlertMgmt { get; set; }
        public static HelperClasses HermesWebService { get; set; }

        static Alert()
        {
            AlertMgmt = new HelperClasses("Pridavex.AlertMgmt");
            HermesWebService = new HelperClasses("Pridavex.Commons.Utility.HermesWebService");
        }
        #endregion

        /// <summary>
        /// Passes a null agent guid, which always yields a system alert.
        /// </summary>
        public Alert(int alertRegistrationId, AlertResponse.Provider responseProvider, params object[] paramsAndValues)
            : this(alertRegistrationId, null, responseProvider, paramsAndValues)
        {
        }

        public Alert(int alertRegistrationId, string agentGuid, AlertResponse.Provider responseProvider, params object[] paramsAndValues)
        {
            
            // Both fields must be set before IsSystemAlert is read below, since that property
            // depends on m_agentGuid.
            m_alertRegistrationId = alertRegistrationId;
            m_agentGuid = agentGuid;

            // The provider must return a non-null response; reading its properties below triggers
            // its lazy Load.
            AlertResponse aidInfo = responseProvider(alertRegistrationId, agentGuid);

            if (IsSystemAlert)
            {
                // System alerts pass no agent guid and no alarm or ticket flags; agent alerts pass
                // both.
                m_alert = ReflectionUtilities.CallStaticMethodIfTypeExists(AlertMgmt["AlertUtil"], "CreateSystemAlert", 
                    alertRegistrationId, 
                    aidInfo.RunScriptId,
                    aidInfo.RunScriptOnAgentGuid,
                    aidInfo.EmailToList);
            }
            else {
                m_alert = ReflectionUtilities.CallStaticMethodIfTypeExists(AlertMgmt["AlertUtil"], "CreateAgentAlert", 
                    alertRegistrationId, 
                    agentGuid,
                    aidInfo.CreateAlarm,
                    aidInfo.CreateTicket,
                    aidInfo.RunScriptId,
                    aidInfo.RunScriptOnAgentGuid,
                    aidInfo.EmailToList);
            }

            // Runs after m_alert is created because the indexer writes into that object's template
            // parameters.
            SetParams(paramsAndValues);
        }

        /// <summary>
        /// Reads the array as name/value pairs; an odd trailing name is dropped, e.g. ["a",1,"b"]
        /// sets only a=1, and pairs whose name converts to null or empty are skipped along with
        /// their value.
        /// </summary>
        public void SetParams(params object[] paramsAndValues)
        {
            for (int i = 0; i < paramsAndValues.Length - 1; i += 2)
            {
                string varName = Convert.ToString(paramsAndValues[i]);
                if (string.IsNullOrEmpty(varName))
                {
                    continue;
                }
                object varValue = paramsAndValues[i + 1];
                this[varName] = varValue;
            }
        }

        /// <summary>
        /// Write-only; the value is stored as its string form, and nothing happens when no alert
        /// object was created.
        /// </summary>
        public object this[string varName]
        {
            set
            {
                if (m_alert == null)
                {
                    return;
                }

                ReflectionUtilities.CallStaticMethodIfTypeExists(AlertMgmt["AlertHelpers"], "AddTemplateParameter", 
                    ReflectionUtilities.GetProperty(m_alert, "AlertTemplateParameters"), 
                    varName, 
                    Convert.ToString(value));
            }
        }

        #region Properties
        public string AgentGuid
        {
            get { return m_agentGuid; }
        }

        public bool IsSystemAlert
        {
            // A null or empty guid marks a system alert.
            get { return string.IsNullOrEmpty(m_agentGuid); }
        }

        /// <summary>
        /// System alerts always count as enabled. For agent alerts, the agent's status is compared
        /// with the Enabled field of AlertStatus, and a missing type or a null status yields false.
        /// </summary>
        public bool AlertsAreEnabled
        {
            get
            {
                if (IsSystemAlert)
                {
                    return true;
                }

                Type alertStatusType = AlertMgmt["AlertStatus"];

                if (alertStatusType == null)
                {
                    return false;
                }

                object enabledValue = ReflectionUtilities.GetField(alertStatusType, "Enabled");

                object retrievedEnabledValue = ReflectionUtilities.CallStaticMethodIfTypeExists(AlertMgmt["AlertUtil"], "GetAlertStatus", m_agentGuid);

                if (retrievedEnabledValue == null)
                {
                    return false;
                }

                return retrievedEnabledValue.Equals(enabledValue);
            }
        }

        #endregion


        public AlertRequestResponse Post()
        {
            // Servers whose integer version is below 5090000 get a SUCCESS-marked response without
            // anything being sent.
            if (VSAInterop.KServer.VSAVersion.GetVSAVersionAsInt() < 5090000)
            {
                return AlertRequestResponse.AlertsNotSupportedOn5x;
            }

            if (!AlertsAreEnabled)
            {
                return AlertRequestResponse.AgentHasAlertsDisabled;
            }

            string systemOrAgentHandler = IsSystemAlert ? "SystemHandler" : "AgentHandler";
            Type helperType = HermesWebService["HermesWebServiceHelpers"];

            if (helperType == null)
            {
                // This failure response is returned rather than thrown, unlike a failed call
                // below.
                return AlertRequestResponse.HermesWebServiceUnavailable;
            }

            object createHermesDataPayloadResult = ReflectionUtilities.CallMethod(helperType, "CreateHermesDataPayload", m_alert);

            string requestPayload = createHermesDataPayloadResult as string;

            if (requestPayload == null)
            {
                return AlertRequestResponse.HermesWebServiceUnavailable;
            }

            object makeHermesDuplexCallResult = ReflectionUtilities.CallMethod(helperType, "makeHermesDuplexCall", requestPayload, "GeneralAlert", 
                systemOrAgentHandler, "Alerts", 0, 0);

            // A result that is not a string array becomes null here, which the response turns into
            // "NO RESPONSE", so Success is false and the response is thrown.
            string[] responseStrings = makeHermesDuplexCallResult as string[];

            AlertRequestResponse requestResponse = new AlertRequestResponse(requestPayload, responseStrings);
            
            if (!requestResponse.Success)
            {
                throw requestResponse;
            }
            return requestResponse;
           
        }        
    }
}
