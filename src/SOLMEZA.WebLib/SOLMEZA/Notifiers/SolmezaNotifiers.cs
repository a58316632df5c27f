using System;
using System.Collections.Generic;
using System.Collections.Specialized;

using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;
using Valtania.MessageExchange;
using SOLMEZA.WebLib.Billing;
using SOLMEZA.WebLib.Scripts;
using Pridavex.SB.VSAInterop.MachineList;

namespace SOLMEZA.Notifiers
{
	/// <summary>
	/// This class should be used for any action that could potentially impact
	/// guest agents.  It ensures that the calling code passes a guestAgentGuid
	/// parameter to act on the guest agent instead of the parent (proxy)
	/// </summary>
	public abstract class SolmezaGuestAwareNotifier : DllRunningAgentNotifier
	{
		/// <summary>
		/// Returns /SOLMEZA/ASPx
		/// </summary>
		override public string HandlersVDir
		{
			get
			{
				return @"/SOLMEZA/ASPx";
			}
		}

		/// <summary>
		///		Injects additional information into variable set
		///	 </summary>
		public override List<Variable> InjectScriptVariables( NameValueCollection queryStringCollection )
		{
			// Returns a new list, so subclasses append their own variables after calling this.
			var p = new List<Variable>();
			string guestAgentGuid = queryStringCollection[ "guestAgentGuid" ];
			// Only a missing key fails. An empty value is passed through.
			if (guestAgentGuid == null)
			{
				throw new SOLMEZA.WebLib.NotifierParamsError( "guestAgentGuid parameter not found" );
			}

			p.Add( new Variable() { Name = "guestAgentGuid", Value = guestAgentGuid } );
			return p;
		}
	}
	
	/// <summary>
	/// Allows you to launch the file selection window.
	/// </summary>
	public class SolmezaFileSelectionAMXSessionNotifier : DllRunningAgentNotifier
	{
		/// <summary>
		/// Not guest-aware, so no guestAgentGuid variable is injected.
		/// </summary>
		public override long ScriptId { get { return (long)StaticScriptIds.StartFileSelectionAMXSession; } }
		override public string HandlersVDir
		{
			get { return @"/SOLMEZA/ASPx"; }
		}
	}

	public class SolmezaFileSelectionWithGuestAMXSessionNotifier : SolmezaGuestAwareNotifier
	{
		public override long ScriptId { get { return (long)StaticScriptIds.StartFileSelectionWithGuestAMXSession; } }
	}

	public class SolmezaGuestDatabaseRestoreAMXSessionNotifier : SolmezaGuestAwareNotifier
	{
		public override long ScriptId { get { return (long)StaticScriptIds.StartGuestDatabaseRestoreAMXSession; } }

		public override List<Variable> InjectScriptVariables( NameValueCollection queryStringCollection )
		{
			var p = base.InjectScriptVariables( queryStringCollection ) ?? new List<Variable>();
			string guestAgentGuid = queryStringCollection[ "guestAgentGuid" ];
			if (guestAgentGuid == null)
			{
				throw new SOLMEZA.WebLib.NotifierParamsError( "guestAgentGuid parameter not found" );
			}
			
			// The session key belongs to the guest agent, not the proxy.
			var sessionKeyBytes = SOLMEZA.WebLib.Billing.BillingService.Instance.GetEncryptedAgentSessionKey( guestAgentGuid );
			// A new process instance id is created for each launch.
			var processInstance = Guid.NewGuid();

			p.Add( new Variable() { Name = "billingSessionKey", Value = sessionKeyBytes } );
			p.Add( new Variable() { Name = "processInstance", Value = processInstance.ToString() } );

			return p;
		}
	}
}
