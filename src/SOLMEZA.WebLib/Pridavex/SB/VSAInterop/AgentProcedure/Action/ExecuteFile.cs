/*
 * Describes running an executable on the agent. The path is kept in Param1, the arguments in
 * Param2, and the run-as and wait flags are packed into Param3. The four-argument constructor
 * turns the RunAs and Continue enums into the two booleans, and the two-argument form picks System
 * and waiting until finished.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class ExecuteFile : ScriptAction
    {
        private Boolean _ExecuteAsUser;
        private Boolean _WaitForCompletion = true;

        public ExecuteFile() {
        }

        public ExecuteFile(String fileName, String arguments, RunAs runAs, Continue cont) {
            ExecutableFile = fileName;
            Arguments = arguments;
            ExecuteAsUser = runAs == RunAs.User;
            // Any Continue value other than WhenFinished turns waiting off.
            WaitForCompletion = cont == Continue.WhenFinished;
        }

        public ExecuteFile(String filename, String arguments)
            : this(filename, arguments, RunAs.System, Continue.WhenFinished)   {   
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.ExecuteFile;
            }
        }

        public virtual String ExecutableFile
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual String Arguments
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public virtual Boolean ExecuteAsUser
        {
            get { return _ExecuteAsUser; }
            set { _ExecuteAsUser = value; }
        }

        public virtual Boolean WaitForCompletion
        {
            get { return _WaitForCompletion; }
            set { _WaitForCompletion = value; }
        }

        protected override string Param3
        {
            // Emits (not user ? 2 : 0) + (wait ? 1 : 0), so User without waiting is "0" and System
            // with waiting is "3".
            get { return Convert.ToString(Convert.ToByte(!ExecuteAsUser) * 2 + Convert.ToByte(WaitForCompletion)); }
            set
            {
                // A null value leaves both flags as they were instead of being parsed.
                if (value != null)
                {
                    // Only the two low bits are tested, so "5" reads the same as "1": User, with
                    // waiting.
                    Byte val = Convert.ToByte(value);
                    ExecuteAsUser = (val & 2) == 0;
                    WaitForCompletion = (val & 1) == 1;
                }
            }
        }

        public override string ToString()
        {
            return string.Format("Execute '{0} {1}' as {2} and {3}",
                                 ExecutableFile, Arguments, ExecuteAsUser ? "User" : "System",
                                 WaitForCompletion ? "wait for completion" : "continue immediately"
                                 );
            
        }
    }
}
