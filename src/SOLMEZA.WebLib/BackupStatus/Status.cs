namespace SOLMEZA.WebLib.BackupStatus
{
	using System;
	using Pridavex.Utility.Globalization;
	using Pridavex.SB.VSAInterop.Utilities;
	using Pridavex.SB.VSAInterop.MachineList;

	public class Status
	{
		#region Properties

		/// <summary>
		/// These values are plain identifiers and are never passed through translation.
		/// </summary>
		public const String STOPPED_RESPONDING = "StoppedResponding"; //Agent stopped responding during a scheduled job
		public const String FAILED_TO_COMPLETE = "FailedToComplete"; //Job didn't complete in the window specified by the user
		public const String FAILED_CONTACT_BILLING_SERVER = "FailedToContactBillingServer"; //Job could not contact the billing server, user probably not connected to network
		public const String AGENT_WENT_OFFLINE = "AgentWentOffline"; //Agent went OFFLINE while job was running
		public const String PROBLEM_SCHEDULING_THE_BACKUP_SCRIPT = "ProblemSchedulingAgentScript"; //There was a problem scheduling the Online Backup script on the Agent.
		public const String PROBLEM_POSTING_ALERT = "ProblemPostingAlert"; //There was a problem posting an alert to the VSA.
		public const String ERROR_RUNNING_SCRIPT = "ErrorRunningScript"; //There was an error running the backup script, chances are the agent was given a bad parameter.
		public const String SOMETHING_ALREADY_RUNNING = "SomethingAlreadyRunning"; //Something is already backing up, so thie job has been skipped.

		#endregion

		#region Constructors

		public Status()
		{
		}
		#endregion

		#region Methods

		public static String GetSomethingAlreadyRunningErrorMessage()
		{
			// The {new_action} and {existing_action} placeholders come back unreplaced; the caller
			// must fill them in after translation.
			return Xlate.Translate("The {new_action} was skipped because a previous {existing_action} is still running on the agent.");
		}

		public static String GetAgentWentOfflineDuringBackupErrorMessage()
		{
			return Xlate.Translate("The agent machine went offline during the backup.");
		}

		public static String GetAgentStoppedRespondingErrorMessage()
		{
			// The five minutes is fixed wording here and is not read from any timeout setting.
			return Xlate.Translate("The agent did not respond for 5 minutes.");
		}

		public static String GetProblemSchedulingAgentScript()
		{
			// {jobType} is left in the returned text for the caller to replace.
			return Xlate.Translate("There was a problem scheduling the {jobType} on the Agent.");
		}

		public static String GetErrorRunningScript()
		{
			return Xlate.Translate("There was a error running the {jobType} script.");
		}

		#endregion

		#region StatusMessageProvider Delegate Methods
		public delegate String NameProvider();

		public class StatusType
		{
			/// <summary>
			/// Untranslated literal, so the stored value stays the same whatever the display
			/// language.
			/// </summary>
			public String DBEntry { get; set; }
			/// <summary>
			/// A delegate rather than a string, so the name is translated each time it is read, in
			/// the language current then, not once at static initialisation.
			/// </summary>
			public NameProvider DisplayName { get; set; }
			public String PieColor { get; set; }
		}

		public static readonly StatusType Success = new StatusType()
		{
			DBEntry = "Success",
			DisplayName = delegate() { return Xlate.Translate("Complete"); },
			PieColor = PridavexColors.K_GREEN
		};

		public static readonly StatusType Failed = new StatusType()
		{
			DBEntry = "Failed",
			DisplayName = delegate() { return Xlate.Translate("Failed"); },
			PieColor = PridavexColors.K_RED
		};

		public static readonly StatusType Skipped = new StatusType()
		{
			DBEntry = "Skipped",
			DisplayName = delegate() { return Xlate.Translate("Skipped"); },
			PieColor = PridavexColors.K_DARK_BLUE
		};

		//Keep list of Status Types in order to go through when doing the breakdown.
		public static readonly StatusType[] StatusTypes = { Success, Failed, Skipped };

		#endregion

	}
}
