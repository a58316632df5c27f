/*
 * Describes a shell command run on the agent. The command text is kept in Param1, and the run-as
 * choice is encoded in Param2. The one-argument constructor runs as System.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class ExecuteShellCommand : ScriptAction
    {
        private Boolean _ExecuteAsUser;

        public ExecuteShellCommand() {}

        public ExecuteShellCommand(String cmd, RunAs runas) {
            Command = cmd;
            ExecuteAsUser = runas == RunAs.User;
        }

        public ExecuteShellCommand(String cmd) : this(cmd, RunAs.System) {}

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.ExecuteShellCommand;
            }
        }

        public virtual String Command
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual Boolean ExecuteAsUser
        {
            get { return _ExecuteAsUser; }
            set { _ExecuteAsUser = value; }
        }

        protected override string Param2
        {
            // Converts the negated flag, so System is written as "1" and User as "0".
            get { return Convert.ToInt32(!ExecuteAsUser).ToString(); }
            set
            {
                if (value != null)
                {
                    // Any nonzero number reads back as System. Null leaves the flag unchanged, and
                    // non-numeric text makes Convert.ToInt32 throw.
                    ExecuteAsUser = Convert.ToInt32(value) == 0;
                }
            }
        }

        public override string ToString()
        {
            return String.Format("Execute Shell Command '{0}' as {1} {2}", Command, ExecuteAsUser ? "User" : "System", ContinueOnFailureString);
        }
    }
}
