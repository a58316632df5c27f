/*
 * Condition naming a service to be checked as running: the name is kept in Param1, and the
 * condition reports function number 10.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure.IfCondition
{
    public class IfServiceRunning : ScriptIfCondition
    {
        public override int FunctionNumber
        {
            get { return 10; }
        }

        public virtual string ServiceName
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public override string ToString()
        {
            return string.Format("Service '{0}' is Running", ServiceName);
        }
    }
}
