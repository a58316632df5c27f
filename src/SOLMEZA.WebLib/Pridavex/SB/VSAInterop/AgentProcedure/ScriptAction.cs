namespace Pridavex.SB.VSAInterop.AgentProcedure {
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.Web;

using System;
using System.IO;
using System.Web;
using System.Data.SqlClient;
using Valtania.DB.SQL;


	public class ScriptAction {

		// -- Begin API 

		public enum ActionTypeEnum {
			/// <summary>
			/// These numbers are stored as teFunc in scriptThenElse and matched by the ScriptPrompt
			/// queries, so changing a value breaks rows already saved. Gaps in the numbering are
			/// kept as they are.
			/// </summary>
			ExecuteScript = 1,		//param1 = script name or guid  
			GetDirectoryPathFromRegistry = 2,		//param1 = reg path, param2 variable name 
			DeleteFile = 3,			//param1 = filename+path
			DeleteFileInDirectoryPath = 4, //param1= regpath, param2 = filename+path
			WriteFile = 5,		//param1 = contents, param2 = file path and name 
			WriteFileInDirectoryPath = 6,//param1 = contents, param2 = regpath, param3 = file name 
			ExecuteFile = 7,			//param1 = executable file path + name, param2 = command, param3 = waitPeriod (in seconds) 
			ExecuteFileInDirectoryPath = 8, //param1 = regpath, param2 = executable file name, param3 = command-line, param4 = wait period(in seconds) 
			DeleteRegistryValue = 9,		//param1 = full path, including value,  param2 = REG_BINARY, REG_SZ, REG_DWORD, etc 
			DeleteRegistryKey = 10,		//param1 = reg path, param2 = value name 
			SetRegistryValue = 11,		//param1 = file path, param2 = filename 
			SendMessage = 12,		//param1 = text, param2 = title, param3 = WaitFlagType (0,1,2)   
			SendURL = 13,				//param1 = full URL 
			RenameLockedFile = 14,		//param1= temp path param2 = fullpath	param3 = kill_process_if_fails - true/false
			RenameLockedFileInDirectoryPath = 15, //param1= temp path param2 = path/regpath, param3 = filename, param4 = kill_process_if_fails - true/false
			Reboot = 18,				//optional countdown param1 = time in minutes for user to wait,  param2 = message to display during countdown 
			CollectAuditInfo = 19,		//collects audit info - no parameters
			ExecuteShellCommand = 20,	//param1 = Command to Execute, param2 = View Tab title, param3 = bool captureCommandResults, visible to use in scripting language $Shell()$ retrieve individual commands results or $CaptureShellResults$ - retrieves all results  accumulates all commands and returns all results to a single command
			CloseApplication = 21,		//param1 = process name, param2 = timeOut
			GetFile = 22,				//param1 = file path, param2 = kserver filename, param3 Flag description
										//0 = Overwrite existing file and send alert if file changed	
										//1 = Overwrite existing either send alert				
										//2 = Save existing version, then get file. Send alert if file has changed
										//3 = Save existing version, then get file. No alert
										//4 = Send alert if file is missing or unchanged

			
			GetFileInDirectoryPath = 23, //param1 = regpath, param2 = file name, param3 = kserver file name, param4 Flag description
										//0 = Overwrite existing file and send alert if file changed	
										//1 = Overwrite existing either send alert				
										//2 = Save existing version, then get file. Send alert if file has changed
										//3 = Save existing version, then get file. No alert
										//4 = Send alert if file is missing or unchanged

			PauseScript = 24,			// - Pauses prcessing on any entered amount in seconds. Must be greater or equal to 1 
			WriteScriptLogEntry = 25,	// param1 = script name, param2 = description, param3 = script result, param4 = view tab title, param5 = engine-specific parameters, param6 = true or false to overwriot match or append 
			GetVariable = 26,			// params1: variable type URI, pathAndFilename, registryPath, url, etc
										// params2: variableName
										// stepsActionParams : 
										//		globals -			Name of global variable
										//		uri -				URI 
										//		pathAndFilename -	file absolute path
										//		registryPath -		registry path and name
										//		url	 -				HTTP URL
										//		language -			LLAMA, phython, etc.
										//		prompt -			Prompt to display
										//		default -			Default value if nothing returned by steps
										//		method -			POST, GET etc
										//		postParameter -		String sent over the target 
										//		username -			Credential 
										//		password -			Credential 
										//		
										//		serviceType -		Integer. See AgentSchedule::Text enum
										//		serviceTypeFilter-	seviceType == 4 ? RegExp with pid : process name + parameters
										//									Since we can't guess which process id will be running, we expose a reg exp filter .
										//		hostOnly -			Boolean 
										//		consoleUser -		Boolean 
										//		browser -			Name of Local executable browser
										//		browserRegisrty -	Registry path of local browser
			ExecuteAgentDLLFunction = 27,//param1 = dll name, param2 = function name, param3 = data, param4 = timeout in seconds  
			ExcuteApplicationAndRedirectOutput = 28, 
			ScheduleScript = 29, 
			SendEmail = 30, 
			ImpersonateUser = 31,	// param1 = 0 (for current user) or 1 (for console user), param2 = user name, param3 = password or "DEFAULT" 
			UserCredential = 32, // param1 = user name, param2 = password  
			WriteDirectory = 33, // param1 = regpath, param2 = filename, param3 = kserver source file, 
			GetURL = 34,		// params1: variabhle name
								// params2= source URI
			GetWindowsServices = 35,		//param1 = computer name. 
			GetWindowsAddRemovePrograms = 36,		//param1 = computer name. 
			RunDLLCommand = 40, // param1 = executable file path + name, 
								// param2 = DLLpath -- (RUNDLL32.EXE) 
								// param3 = DLLname - parm1MyDLL.dll - parm3winhttp
								// param4 = DLLfunction - parm2MyFunc - paramm4WinHttpGetProxyForUrl
								
			WriteDLL = 42,		// param1 = relative KServer Path 
								// param2 - Name of the dll. Placed under DLLS/ and to be used in ExecuteDLLFunction 
			WriteProcFile = 48,	// param1 name of proc, param2 path and name of the file 
			RemoveProcFile = 49,	// param1 name of the proc to remove
			RunProcCommand = 50,	// param1 = name of proc, param2 = command to execute, param3 = type of run= run flag 
			StopProcCommand = 51,	// param1 = name of proc, 

		}

		// --  End API 

		private bool _ContinueOnFailure;
		private int _OSTypeNum;
		private string _StepName;
		private Script _Script;
		private ScriptAction.ActionTypeEnum _ActionType;



		public virtual Pridavex.SB.VSAInterop.AgentProcedure.Script Script {
			get {
				return _Script;
			}
			set {
				_Script = value;
			}
		}

		public virtual Pridavex.SB.VSAInterop.AgentProcedure.ScriptAction.ActionTypeEnum ActionType {
			get {
				return _ActionType;
			}
			set {
				_ActionType = value;
			}
		}

		/// <summary>
		/// Membership uses the Contains of ElseActions; an action with no script, or one in neither
		/// list, counts as a Then step.
		/// </summary>
		public virtual bool IsElseAction {
			get {
				if ((this.Script == null))  {
					return false;
				} 
				return this.Script.ElseActions.Contains(this);
			}
		}

		public virtual bool ContinueOnFailure {
			get {
				return _ContinueOnFailure;
			}
			set {
				_ContinueOnFailure = value;
			}
		}

        protected virtual string Param1 {
			get {
				return _Param1;
			}
			set {
				_Param1 = value;
			}
		}

        protected virtual string Param2 {
			get {
				return _Param2;
			}
			set {
				_Param2 = value;
			}
		}

        protected virtual string Param3 {
			get {
				return _Param3;
			}
			set {
				_Param3 = value;
			}
		}

		public virtual string StepName {
			get {
				return _StepName;
			}
			set {
				_StepName = value;
			}
		}

		/// <summary>
		/// One-based position within its own list, e.g. the third else step gives 3. It gives -1
		/// without a script and 0 if the script holds it in neither list.
		/// </summary>
		public virtual int StepNumber {
			get {
				if ((this.Script == null))  {
					return -1;
				} 
				if (IsElseAction) {
					return (this.Script.ElseActions.IndexOf(this) + 1);
				} 
				return (this.Script.Actions.IndexOf(this) + 1);
			}
		}

		/// <summary>
		/// Empty for the default setting, so ToString adds text only for steps that continue after
		/// a failure.
		/// </summary>
		protected string ContinueOnFailureString {
			get {
				if (!ContinueOnFailure)  {
					return "";
				} 
				return " {Continue on failure}";
			}
		}

		public virtual int OSTypeNum {
			get {
				return _OSTypeNum;
			}
			set {
				_OSTypeNum = value;
			}
		}

        /// <summary>
        /// Parameters start as empty strings, not null, so ToString and InsertDB get "" for slots
        /// that were never set.
        /// </summary>
        private string _Param1 = "";
        private string _Param2 = "";
        private string _Param3 = "";
		 

		public override string ToString() {
			// Gives e.g. "DeleteFile ( a.txt, , ) {Continue on failure}" when only Param1 is set.
			return string.Format("{0} ( {1}, {2}, {3}){4}", ActionType, this.Param1, this.Param2, this.Param3, this.ContinueOnFailureString);
		}

		public void InsertDB() {
			// A script is needed for the script id and the step number written below.
			if (Script == null) {
				throw new System.InvalidOperationException("No script assigned to this action");
			}
			
			// scriptName is stored as NULL, and the row is tied to its script by scriptId. teType
			// "1" marks an else step and "0" a then step; contOnFail uses the same "1"/"0" form.
			string sql = "INSERT INTO scriptThenElse (scriptName, scriptId, teType, stepNumber, teFunc, teFuncParam1, teFuncParam2, teFuncParam3, teOsType, contOnFail) " + " VALUES (NULL, @scriptId, @teType, @stepNumber, @teFunc, @teFuncParam1, @teFuncParam2, @teFuncParam3, @teOsType, @contOnFail)";

			// StepNumber is read now, so reordering the lists after the insert does not change the
			// stored row.
			DB.GenericClient.ExecuteNonQuery(new SqlCommand(sql) { 
				Parameters = { 
					new SqlParameter("scriptId", Script.Id), 
					new SqlParameter("teType", this.IsElseAction ? "1" : "0"), 
					new SqlParameter("stepNumber", this.StepNumber), 
					new SqlParameter("teFunc", (int)this.ActionType), 
					new SqlParameter("teFuncParam1", this.Param1), 
					new SqlParameter("teFuncParam2", this.Param2), 
					new SqlParameter("teFuncParam3", this.Param3), 
					new SqlParameter("teOsType", this.OSTypeNum), 
					new SqlParameter("contOnFail", this.ContinueOnFailure ? "1" : "0"), 
				} 
			});
		}

	}

} // -- end namespace Pridavex.SB.VSAInterop.AgentProcedure
// -- end file Interop.VSA/AgentProcedure/ScriptAction.cs
