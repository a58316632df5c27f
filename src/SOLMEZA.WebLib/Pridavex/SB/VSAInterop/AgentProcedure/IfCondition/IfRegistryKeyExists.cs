/*
 * Condition that checks whether a registry key exists. The key text is kept in Param1, the
 * comparator is Exists, and the condition reports function number 5.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure.IfCondition
{
    /// <summary>
    /// Concrete scriptIf class for the if registry key exists case
    /// </summary>
    public class IfRegistryKeyExists : ScriptIfCondition
    {
        public override int FunctionNumber
        {
            get { return 5; }
        }

        public IfRegistryKeyExists()
        {
            Comparator = ComparatorType.Exists;
        }

        public IfRegistryKeyExists(string regKey)
            : this()
        {
            RegistryKey = regKey;
        }

        public virtual string RegistryKey
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public override string ToString()
        {
            return string.Format("Reg Key '{0}' Exists", RegistryKey);
        }
    }
}
