/*
 * Describes an agent procedure step that runs a command through a named proc. It stores the proc
 * name, command line and run flag in the three generic ScriptAction parameters, with the flag as
 * integer text ("0" for RunOnce, "1" for RunAsStartup). ScriptAction.InsertDB persists these
 * values and ToString shows them.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action {
using System;
using System.Globalization;

	/// <summary>
	/// The action API class.
	/// Only the ProcName, CommandLine, and RunFlag properties may be accessed or called. 
	/// </summary>
	public class RunProcCommand : ScriptAction {
		#region Constructor and Destructor
		public RunProcCommand() {}
		public RunProcCommand(string procName, string commandLine, RunFlagType runFlag) {
			this.ProcName = procName;
			this.CommandLine = commandLine;
			this.RunFlag = ((int) runFlag).ToString(CultureInfo.InvariantCulture);
		}
		#endregion

		public override ScriptAction.ActionTypeEnum ActionType {
			get {
				return ScriptAction.ActionTypeEnum.RunProcCommand;
			}
		}

		public enum RunFlagType {
			RunOnce = 0,
			RunAsStartup = 1
		}

		public virtual string ProcName {
			get  {
				return this.Param1;
			}
			set {
				this.Param1 = value;
			}
		}

		public virtual string CommandLine {
			get  {
				return this.Param2;
			}
			set {
				this.Param2 = value;
			}
		}
		
		/// <summary>
		/// Exposes the stored text as it is, so callers can set values other than the two
		/// RunFlagType members.
		/// </summary>
		public virtual string RunFlag {
			get  {
				return this.Param3;
			}
			set {
				this.Param3 = value;
			}
		}


		#region Methods
		public override string ToString() {
			// For example, proc "x", command "ls" and RunAsStartup give "Run Proc File (Mac) 'x'
			// ls 1".
			return string.Format("Run Proc File (Mac) '{0}' {1} {2}{3}", this.ProcName, this.CommandLine, this.RunFlag, this.ContinueOnFailureString);
		}
		#endregion
	}
} // -- end namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
// -- end file Interop.VSA/AgentProcedure/Action/RunProcCommand.cs
