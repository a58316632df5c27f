/*
 * Condition that checks whether a named application is running: the name is kept in Param1, the
 * comparator is fixed at Exists, and the condition reports function number 7 for the scriptIf row
 * that the base class writes.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure.IfCondition
{
    /// <summary>
    /// Concrete scriptIf class for if an application is running
    /// </summary>
    public class IfApplicationRunning : ScriptIfCondition
    {
        public override int FunctionNumber
        {
            // Fixed code that the base class writes as ifFunction.
            get { return 7; }
        }

        public IfApplicationRunning()
        {
            Comparator = ComparatorType.Exists;
        }

        public IfApplicationRunning(string applicationName)
        {
            Comparator = ComparatorType.Exists;
            ApplicationName = applicationName;
        }

        public string ApplicationName
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public override string ToString()
        {
            return string.Format("Application '{0}' is running", ApplicationName);
        }
    }
}
