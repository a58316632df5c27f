/*
 * Maps a backup status string to the alert to raise, and defines one alert type per registration
 * id, each passing its values as name and value pairs.
 */
using System;
using Pridavex.SB.VSAInterop.Alert;
using static Pridavex.SB.VSAInterop.Alert.AlertResponse;

namespace SOLMEZA.WebLib.Alerts
{
	public static class BackupStatusAlert
	{
		public static SolmezaAlert ForStatus(string status, string agentGuid, Int32  solmezaHistoryId, string errors, long exceptionCount)
		{
			// Matching is exact and case-sensitive. "Success" with zero exceptions gives 1101, any
			// exceptions give 1102 with the errors, "Skipped" and "Failed" both give 1103, and any
			// other string throws.
			switch (status)
			{
				case "Success":
					// The cast gives both branches of the conditional a common type.
					return exceptionCount == 0 ? new BackupCompletedAlert(agentGuid, solmezaHistoryId) : (SolmezaAlert)new BackupCompletedWithExceptionsAlert(agentGuid, solmezaHistoryId, errors);
				case "Skipped":
				case "Failed":
					return new BackupSkippedAlert(agentGuid, solmezaHistoryId, errors);
				default:
					throw new ArgumentException("status is invalid");
			}
		}
	}

	public class BackupCompletedAlert : SolmezaAlert
	{
		public BackupCompletedAlert(string agentGuid, Int32 solmezaHistoryId)
			: base(1101, agentGuid, "solmezaHistoryId", solmezaHistoryId)
		{
		}
	}

	public class BackupCompletedWithExceptionsAlert : SolmezaAlert
	{
		public BackupCompletedWithExceptionsAlert(string agentGuid, Int32 solmezaHistoryId, string errors) 
			: base(1102, agentGuid, "solmezaHistoryId", solmezaHistoryId, "errors", errors)
		{
		}
	}

	public class BackupSkippedAlert : SolmezaAlert
	{
		public BackupSkippedAlert(string agentGuid, Int32 solmezaHistoryId, string errors) 
			: base(1103, agentGuid, "solmezaHistoryId", solmezaHistoryId, "errors", errors)
		{
		}
	}

	public class BackupStorageQuotaAlert : SolmezaAlert
	{
		/// <summary>
		/// 1120 carries no history id; percentFull and quotaInGB are passed as its values.
		/// </summary>
		public BackupStorageQuotaAlert(string agentGuid, int percentFull, int quotaInGB)
			: base(1120, agentGuid, "percentFull", percentFull, "quotaInGB", quotaInGB)
		{
		}
	}
}
