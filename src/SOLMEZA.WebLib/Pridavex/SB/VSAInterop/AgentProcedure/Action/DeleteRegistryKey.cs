namespace Pridavex.SB.VSAInterop.AgentProcedure.Action {
using System;

	/// <summary>
	/// The action API class.
	/// Only the TargetPath property may be accessed or called. 
	/// </summary>
	public class DeleteRegistryKey : ScriptAction {
		#region Constructor and Destructor
		public DeleteRegistryKey() {}
		public DeleteRegistryKey(string targetPath) {
			this.TargetPath = targetPath;
		}
		#endregion 

		public override ScriptAction.ActionTypeEnum ActionType {
			get {
				return ScriptAction.ActionTypeEnum.DeleteRegistryKey;
			}
		}

		
		/// <summary>
		/// TargetPath only renames Param1 and has no storage of its own, so writing either one
		/// changes both.
		/// </summary>
		public virtual string TargetPath {
			get  {
				return this.Param1;
			}
			set {
				this.Param1 = value;
			}
		}

		#region Methods
		/// <summary>
		/// The path is quoted so that an empty key path still shows up in the text.
		/// </summary>
		public override string ToString() {
			return string.Format("Delete registry key '{0}' {1}", this.TargetPath, this.ContinueOnFailureString);
		}
		#endregion
	}
} // -- end namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
// -- end file Interop.VSA/AgentProcedure/Action/DeleteRegistryKey.cs
