namespace Pridavex.SB.VSAInterop.AgentProcedure.Action {
using Pridavex.SB.VSAInterop.Web;
using Pridavex.SB.VSAInterop.Admin;
using System;
using Pridavex.Utility;

	/// <summary>
	/// The action API class.
	/// Only the ProcName property may be accessed or called. 
	/// </summary>
	public class RemoveProcFile : ScriptAction {
		#region Constructor and Destructor
		/// <summary>
		/// This leaves ProcName unset.
		/// </summary>
		public RemoveProcFile() {}
		public RemoveProcFile(string procName) {
			this.ProcName = procName;
		}
		#endregion 

		public override ScriptAction.ActionTypeEnum ActionType {
			get {
				return ScriptAction.ActionTypeEnum.RemoveProcFile;
			}
		}

		
		/// <summary>
		/// The proc file name is carried in Param1, and it is the only value this action carries.
		/// </summary>
		public virtual string ProcName {
			get  {
				return this.Param1;
			}
			set {
				this.Param1 = value;
			}
		}
	

		#region Methods
		public override string ToString() {
			return string.Format("Remove proc file {0}", this.ProcName);
		}
		#endregion
	}
} // -- end namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
// -- end file Interop.VSA/AgentProcedure/Action/RemoveProcFile.cs
