/*
 * Condition that always holds and takes no parameters. It reports function number 1 with
 * comparator None, and Script.IfCondition creates one when no condition has been set.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure.IfCondition
{
    /// <summary>
    /// Concrete scriptIf class for the always-true condition
    /// </summary>
    public class IfTrue : ScriptIfCondition
    {
        public override int FunctionNumber
        {
            get { return 1; }
        }

        public IfTrue()
        {
            Comparator = ComparatorType.None;
        }

        public override string ToString()
        {
            return "True (Always)";
        }
    }
}
