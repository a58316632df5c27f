/*
 * Base alert for this module that sends every alert through one shared response provider, plus a
 * helper that records a failed history entry when posting an alert fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Alert;
using static Pridavex.SB.VSAInterop.Alert.AlertResponse;
using Pridavex.Utility.Globalization;
using Pridavex.SB.VSAInterop.Log;
using Newtonsoft.Json;

namespace SOLMEZA.WebLib.Alerts
{
	public class SolmezaAlert : Alert
	{
		/// <summary>
		/// Static and settable, so assigning ResponseProvider changes the provider for every alert
		/// constructed afterwards.
		/// </summary>
		private static Provider m_responseProvider = TableBasedAlertResponse.Provider("solmezaAlertResponse");

		public static Provider ResponseProvider
		{
			get { return m_responseProvider; }
			set { m_responseProvider = value; }
		}

		public SolmezaAlert(int alertRegistrationId, params object[] paramsAndValues) : base(alertRegistrationId, ResponseProvider, paramsAndValues) { }
		
		public SolmezaAlert(int alertRegistrationId, string agentGuid, params object[] paramsAndValues) : base(alertRegistrationId, agentGuid, ResponseProvider, paramsAndValues) { }

		/// <summary>
		/// The saved entry has no profile, equal start and end times of now, and zero bytes. Its
		/// one error holds JSON details built from errors.ToString(), so errors must not be null.
		/// </summary>
		public static void HandleAlertFailure(string agentGuid, JobType action, StartType startType, Exception errors)
		{
			SolmezaHistory history = new SolmezaHistory()
			{
				AgentGuid = agentGuid,
				ProfileGuid = null,
				JobType = action,
				StartType = startType,
				StartTime = DateTime.UtcNow,
				EndTime = DateTime.UtcNow,
				TimeoutTime = DateTime.MinValue,
				TotalDataTransferredBytes = 0,
				Status = BackupStatus.Status.Failed.DBEntry,
				Errors = new List<SolmezaError>()
				{
					new SolmezaError()
					{
						Name = "ProblemPostingAlert",
						Details = JsonConvert.SerializeObject(new Hashtable() { { "msg", errors.ToString() }})
					}
				}
			};
			history.Save();
		}
	}
}
