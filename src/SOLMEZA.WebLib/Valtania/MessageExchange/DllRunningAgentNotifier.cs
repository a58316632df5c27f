using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Scheduler;

namespace Valtania.MessageExchange
{
	/// <summary>
	/// Subclasses supply ScriptId and HandlersVDir; the five default variables are always added
	/// before any subclass variables.
	/// </summary>
	public abstract class DllRunningAgentNotifier : IAgentNotifier
	{
		/// <summary>
		/// Passed to the scheduler as the first date, with null interval, interval type and time
		/// span.
		/// </summary>
		private readonly DateTime SCHEDULE_FIRST_DATE = new DateTime(1970, 1, 1);

		/// <summary>
		/// IAgentNotifier requirement: The agent procedure ID (Script ID).
		/// </summary>
		/// <value>The script id.</value>
		public abstract long ScriptId { get; }

		public abstract string HandlersVDir { get; }
		/// <summary>
		/// In implementation of the IAgentNotifier interface, this method returns the list
		/// of script named variables to inject into the agent script identified by ScriptId.
		///
		/// Override this method in your subclass to inject custom variables in addition to
		/// 'sessionKey', 'sessionId', 'mailboxId', 'peerMailboxId' and 'baseUri', which are always injected.
		/// </summary>
		/// <returns>
		/// The script variable list to inject in addition to the default variables: Never null.
		/// </returns>
		public virtual List<ScriptPrompt.Variable> InjectScriptVariables (NameValueCollection queryStringCollection)
		{
			// The base adds nothing, so only the defaults are sent; overrides must not return
			// null, because AddRange throws on null.
			return new List<ScriptPrompt.Variable>();
		}

		/// <summary>
		/// Implementation of the IAgentNotifier interface. This method schedules the agent
		/// procedure ScriptId to run against the agent identified by agentGuid.
		///
		/// The script variables provided include the default variables "sessionId" and
		/// "mailboxId" containing the string representations of sessionId and agentMailboxId,
		/// respectively, as well as any additional variables returned by InjectScriptVariables().
		/// </summary>
		/// <returns>
		/// An associative hash of data, for easy return as JSON, including the following members:
		///
		///   scriptAssignmentId: The assignment ID of the scheduled agent procedure.
		/// </returns>
		public object OnSessionCreated(
			Guid sessionId,
			Guid organizerMailboxId,
			Guid agentMailboxId,
			string sessionKey,
			string agentGuid,
			NameValueCollection queryStringCollection
		)
		{
			// Compute script variables to inject.
			var scriptPrompt = new ScriptPrompt();
			scriptPrompt.ScriptId = ScriptId;
			scriptPrompt.Variables = new List<ScriptPrompt.Variable>();
				scriptPrompt.Variables.Add(
				new ScriptPrompt.Variable()
				{
					Name = "sessionKey",
					Value = sessionKey,
				});
			scriptPrompt.Variables.Add(
				new ScriptPrompt.Variable()
				{
					Name = "sessionId",
					Value = sessionId.ToString(),
				});
			scriptPrompt.Variables.Add(
				new ScriptPrompt.Variable()
				{
					Name = "mailboxId",
					Value = agentMailboxId.ToString(),
				});
			// The organizer's mailbox is the peer; "mailboxId" above holds the agent's own
			// mailbox.
			scriptPrompt.Variables.Add(
				new ScriptPrompt.Variable()
				{
					Name = "peerMailboxId",
					Value = organizerMailboxId.ToString(),
				});
				// The handlers virtual directory is sent as it stands.
				scriptPrompt.Variables.Add(
				new ScriptPrompt.Variable()
				{
					Name = "baseUri",
					Value = this.HandlersVDir,
				});
			// Subclass variables come after the defaults; a subclass variable reusing a default
			// name puts that name in the list twice.
			scriptPrompt.Variables.AddRange(
				InjectScriptVariables(queryStringCollection)
			);

			// Schedule the script to run.
			long scriptAssignmentId = ClassicScheduler.ScheduleScript(
				ScriptId,
				agentGuid,
				SCHEDULE_FIRST_DATE,
				null, // intervalNumber
				null, // intervalType
				null, // timeSpan
				AdminInfo.GetLoggedInAdminInfo().LoginName,
				ClassicScheduler.HIGH_PRIORITY_CHANNEL,
				scriptPrompt
			);

			// Return the response with the scriptAssignmentId.
			return new Hashtable() {{ "scriptAssignmentId", scriptAssignmentId }};
		}
	}
}
