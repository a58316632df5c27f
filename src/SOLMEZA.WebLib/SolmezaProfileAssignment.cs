using System;
using System.Web.UI;
using System.Web.UI.WebControls;

using Pridavex.SB.VSAInterop.MachineList;
using Valtania.Diagnostics;
using Valtania.DB.SQL;

namespace SOLMEZA.WebLib
{
	/// <summary>
	///		Holds an assignment that assigns a profile to an agent
	/// </summary>
	public class SolmezaProfileAssignment
	{
		/// <summary>
		///		The agent receiving a profile assignment
		///	 </summary>
		public string AgentGuid { get; set; }

		/// <summary>
		///		The profile that is assigned to the agent
		///	 </summary>
		public Nullable<Guid> AssignedProfileGuid { get; set; }

		/// <summary>
		/// Always returns a new instance with the requested agentGuid, so callers test
		/// AssignedProfileGuid, not the result, for null.
		/// </summary>
		public static SolmezaProfileAssignment Load( string agentGuid )
		{
			string query = @"
				SELECT TOP 1
					profileGuid
				FROM
					solmezaProfileAssignment
				WHERE
					agentGuid = @agentGuid
				";
			// agentGuid is passed as a parameter, never formatted into the query text.
			var assignedProfileGuid = SQLClientExecute.ScalarOperation<Nullable<Guid>>( query, new SQLParams() { { "agentGuid", agentGuid } } );
			
			return new SolmezaProfileAssignment() {
				AgentGuid = agentGuid,
				AssignedProfileGuid = assignedProfileGuid
			};
		}
	}
}
