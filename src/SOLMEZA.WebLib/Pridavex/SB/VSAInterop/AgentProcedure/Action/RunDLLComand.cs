/*
 * Describes running a DLL command on the agent, laid out like ExecuteDLL: DLLFile goes to Param1,
 * Arguments to Param2, and the run-as and wait flags are packed into a two-bit Param3 rather than
 * stored there. Only the action type code and the ToString text differ. The two-argument
 * constructor runs as System and waits for completion.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class RunDLLComand : ScriptAction
    {
        private Boolean _ExecuteAsUser;
        /// <summary>
        /// Defaults to true so that an instance built with the parameterless constructor waits for
        /// completion.
        /// </summary>
        private Boolean _WaitForCompletion = true;

        public RunDLLComand() {
        }

        public RunDLLComand(String fileName, String arguments, Boolean executeAsUser, Boolean waitForCompletion) {
            DLLFile = fileName;
            Arguments = arguments;
            ExecuteAsUser = executeAsUser;
            WaitForCompletion = waitForCompletion;
        }

        public RunDLLComand(String filename, String arguments)
            : this(filename, arguments, false, true) {
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.RunDLLCommand;
            }
        }

        public virtual String DLLFile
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
            // Computes (ExecuteAsUser ? 0 : 2) + (WaitForCompletion ? 1 : 0), so System with
            // waiting is "3" and User without waiting is "0".
            get { return Convert.ToString(Convert.ToByte(!ExecuteAsUser) * 2 + Convert.ToByte(WaitForCompletion)); }
            set
            {
                // A clear 2-bit means User and a set 1-bit means wait. Non-numeric text, or a
                // number outside 0 to 255, makes Convert.ToByte throw.
                Byte val = Convert.ToByte(value);
                ExecuteAsUser = (val & 2) == 0;
                WaitForCompletion = (val & 1) == 1;
            }
        }

        public override string ToString()
        {
            return string.Format("Execute DLL command'{0}' with arguments '{1}' as {2} and {3}{4}",
                                 DLLFile, Arguments, ExecuteAsUser ? "User" : "System",
                                 WaitForCompletion ? "wait for completion" : "continue immediately",
                                 ContinueOnFailureString);
        }
    }
}
