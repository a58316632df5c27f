/*
 * Describes stopping a process by name with a timeout. The name sits in Param1 and the timeout in
 * Param2 as decimal text.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class StopProcCommand : ScriptAction
    {
        public StopProcCommand() {
        }

        public StopProcCommand(String procName, int timeoutInSeconds) {
            ProcName = procName;
            TimeoutInSeconds = timeoutInSeconds;
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.StopProcCommand;
            }
        }

        public virtual String ProcName
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual int TimeoutInSeconds
        {
            // Parses on every read, so a Param2 that is null or not an integer makes both this
            // getter and ToString throw.
            get { return Int32.Parse(Param2); }
            set { Param2 = value.ToString(); }
        }

        public override string ToString()
        {
            return String.Format("Stop proc command {0}, timeout {1}", ProcName, TimeoutInSeconds.ToString());
        }
    }
}
