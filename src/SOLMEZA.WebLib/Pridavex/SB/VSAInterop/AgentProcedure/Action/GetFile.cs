/*
 * Describes an agent procedure step that copies a file from the agent to the server. It maps its
 * source path, target and save flag onto the three generic ScriptAction parameters, which
 * ScriptAction.InsertDB writes to the database, and it reports the step as GetFile.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action {
using System;
using System.Globalization;

	/// <summary>
	/// The action API class.
	/// Only the SourcePath, Target, and SaveFlag properties may be accessed or called. 
	/// </summary>
	public class GetFile : ScriptAction {
		#region Constructor and Destructor
		public GetFile() {}
		public GetFile(string sourcePath, string target, SaveFlagType saveFlag) {
			this.Param1 = sourcePath;
			this.Param2 = target;
			// The flag is stored as its integer in invariant-culture text; for example,
			// SaveExistingVersionThenGetFileWithoutAlert becomes "3".
			this.Param3 = ((int) saveFlag).ToString(CultureInfo.InvariantCulture);
		}
		#endregion 

		public override ScriptAction.ActionTypeEnum ActionType {
			get {
				return ScriptAction.ActionTypeEnum.GetFile;
			}
		}

		
		public virtual string SourcePath {
			get  {
				return this.Param1;
			}
			set {
				this.Param1 = value;
			}
		}

		public virtual string Target {
			get  {
				return this.Param2;
			}
			set {
				this.Param2 = value;
			}
		}
		
		/// <summary>
		/// Exposes the raw stored text, so a value set here is not checked against SaveFlagType.
		/// </summary>
		public virtual string SaveFlag {
			get  {
				return this.Param3;
			}
			set {
				this.Param3 = value;
			}
		}

		#region Enums
		public enum SaveFlagType {
			OverwriteExistingFileAndSendAlertIfFileChanged = 0,
			OverwriteExistingFileWithoutAlert = 1,
			SaveExistingVersionThenGetGileAndSendAlertIfFileChanged = 2,
			SaveExistingVersionThenGetFileWithoutAlert = 3,
			SendAlertIfFileIsUnchanged = 4
		}
		#endregion
		
		#region Methods
		public override string ToString() {
			// The target is not quoted, and the continue-on-failure suffix adds its own leading
			// space when it is set.
			return string.Format("Write agent file '{0}' to kserver file {1}{2}", this.SourcePath, this.Target, this.ContinueOnFailureString);
		}
		#endregion
	}
} // -- end namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
// -- end file Interop.VSA/AgentProcedure/Action/GetFile.cs
