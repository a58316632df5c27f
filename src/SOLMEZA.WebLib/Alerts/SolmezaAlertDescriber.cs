/*
 * Builds the translated admin-log sentence describing how one alert is set up for one agent. The
 * first read of Description runs a single query that fills the cached fields, then calls itself
 * once to format them, and later reads reuse the cache. The sentence names the logged-in admin,
 * the alert kind and the alarm, ticket, email and script settings.
 */
using System.Data;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.Utility.Globalization;

namespace SOLMEZA.WebLib.Alerts
{
    public class SolmezaAlertDescriber
    {
        private readonly string m_agentGuid;
		private readonly int m_alertRegistrationId;
		/// <summary>
		/// Set once by LoadAlertFields and never cleared, so a later change in the database is not
		/// seen by the same instance.
		/// </summary>
		private bool m_alertFieldsLoaded = false;
		private bool m_createAlarm;
		private bool m_createTicket;
		private bool m_createEmail;
		private bool m_runScript;
		private string m_emailList;
		private string m_scriptName;
		private string m_agentToRunScriptOn;
		/// <summary>
		/// Only used when the alert id is 1120, where it fills the storage figure.
		/// </summary>
		private int m_usageWarningThreshholdInGB;

        public SolmezaAlertDescriber(string agentGuid, int alertRegistrationId)
        {
            m_agentGuid = agentGuid;
            m_alertRegistrationId = alertRegistrationId;
        }

		public string Description
		{
			get
			{
				if (m_alertFieldsLoaded)
				{
					string alertDescription = IdToAlertDescription(m_alertRegistrationId, m_usageWarningThreshholdInGB);
					return Xlate.Format("Admin {0} set alert {1}, create alarm {2}, create ticket {3}, {4}, {5}.",
						AdminInfo.GetLoggedInAdminInfo().Name,
						alertDescription,
						m_createAlarm ? Xlate.Translate("ON") : Xlate.Translate("OFF"),
						m_createTicket ? Xlate.Translate("ON") : Xlate.Translate("OFF"),
						m_createEmail ? Xlate.Format("send email to address(es) {0}", m_emailList) : Xlate.Translate("send email OFF"),
						m_runScript ? Xlate.Format("run script {0} on {1}", m_scriptName, m_agentToRunScriptOn) : Xlate.Translate("run script OFF")
						);
				}
				else
				{
					LoadAlertFields();
					// The recursion ends after one level because LoadAlertFields sets the loaded
					// flag even when no row is found.
					return Description;
				}
			}
		}

		private void LoadAlertFields()
		{
			// The cross join pairs the agent's settings row with the alert row, so a result exists
			// only when both are present. The left joins keep that row when no response, script or
			// target machine is set up, and COALESCE gives 1000 GB when the agent has no threshold
			// set.
			string sql = @"
					SELECT
						alert.alertRegistrationId,
						response.createAlarm as createAlarm,
						response.createTicket as createTicket,
						response.createEmail as createEmail,
						response.emailToList as emailList,
						response.runScript as runScript,
						response.runScriptOnAgentGuid,
						response.runScriptId,
						runScriptOn.displayName AS runScriptOnAgentName,
						script.scriptName AS runScriptName,
						COALESCE(settings.usageWarningThreshholdInGB, 1000) AS usageWarningThreshholdInGB	
					FROM solmezaAgentSettings AS settings
						CROSS JOIN solmezaAlert as alert
						LEFT OUTER JOIN solmezaAlertResponse AS response
							ON alert.alertRegistrationId = response.alertRegistrationId 
							AND settings.agentGuid=response.agentGuid
						LEFT OUTER JOIN machNameTab AS runScriptOn
							ON response.runScriptOnAgentGuid = runScriptOn.agentGuid
						LEFT OUTER JOIN scriptIdTab AS script
							ON response.runScriptId=script.scriptId
					WHERE settings.agentGuid = @agentGuid and alert.alertRegistrationId = @alertRegistrationId
				";
            DataTable alertsTableRow = SQLClientExecute.FillOperation(sql, new SQLParams().Add("agentGuid", m_agentGuid).Add("alertRegistrationId", m_alertRegistrationId));
			// With no row the fields keep their defaults: all flags false, strings null and a
			// threshold of 0.
			if (alertsTableRow.Rows.Count > 0)
			{
				m_createAlarm = System.Convert.ToBoolean(alertsTableRow.Rows[0]["createAlarm"]);
				m_createTicket = System.Convert.ToBoolean(alertsTableRow.Rows[0]["createTicket"]);
				m_createEmail = System.Convert.ToBoolean(alertsTableRow.Rows[0]["createEmail"]);
				m_runScript = System.Convert.ToBoolean(alertsTableRow.Rows[0]["runScript"]);
				m_emailList = System.Convert.ToString(alertsTableRow.Rows[0]["emailList"]);
				// Convert.ToString turns a DBNull name from an unmatched left join into an empty
				// string.
				m_scriptName = System.Convert.ToString(alertsTableRow.Rows[0]["runScriptName"]);
				m_agentToRunScriptOn = System.Convert.ToString(alertsTableRow.Rows[0]["runScriptOnAgentName"]);
				m_usageWarningThreshholdInGB = System.Convert.ToInt32(alertsTableRow.Rows[0]["usageWarningThreshholdInGB"]);
			}

			m_alertFieldsLoaded = true;
		}

		private string IdToAlertDescription(int alertRegistrationId, int threshold)
		{
			switch (alertRegistrationId)
			{
				case 1101:
					return Xlate.Translate("Online Backup Complete");
				case 1102:
					return Xlate.Translate("Online Backup Completed with Exceptions");
				case 1103:
					return Xlate.Translate("Online Backup Skipped");
				case 1120:
					return Xlate.Format("Online Backup Storage Used {0} GB", threshold);
				default:
					return Xlate.Translate("Unknown Online Backup Alert");
			}
		}
    }
}
