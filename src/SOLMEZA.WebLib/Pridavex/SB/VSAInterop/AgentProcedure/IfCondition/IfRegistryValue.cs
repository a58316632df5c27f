/*
 * Condition that compares a registry value against CompareToValue using any comparator. The key is
 * stored in Param1, the condition reports function number 2, and it can build its own negation.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.IfCondition
{
    /// <summary>
    /// Concrete scriptIf class for the if registry value is/isnt condition
    /// </summary>
    public class IfRegistryValue : ScriptIfCondition
    {
        public override int FunctionNumber
        {
            get { return 2; }
        }

        #region Properties
        public virtual new ComparatorType Comparator
        {
            get { return base.Comparator; }
            set { base.Comparator = value; }
        }

        public virtual string RegistryKey
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual new string CompareToValue
        {
            get { return base.CompareToValue; }
            set { base.CompareToValue = value; }
        }

        #endregion

        #region Object Overrides

        public override string ToString()
        {
            // Exists and Absent take no operand, so the compare value is left out. For example,
            // key 'K' with Equals and value '1' gives "Registry Value 'K' == '1'".
            if ((Comparator == ComparatorType.Exists) || (Comparator == ComparatorType.Absent))
            {
                return string.Format("Registry Value '{0}' {1}",
                    RegistryKey, ComparatorString(Comparator));
            }
            return string.Format("Registry Value '{0}' {1} '{2}'",
                RegistryKey, ComparatorString(Comparator), CompareToValue);
        }

        public override ScriptIfCondition OppositeIfCondition
        {
            get
            {
                // The negated copy carries only the key, the compare value and the flipped
                // comparator. It has no Script attached, and the other base fields keep their
                // defaults.
                IfRegistryValue oppositeSif = new IfRegistryValue();
                oppositeSif.RegistryKey = RegistryKey;
                oppositeSif.CompareToValue = CompareToValue;

                oppositeSif.Comparator = OppositeComparator(Comparator);
                return oppositeSif;
            }
        }

        #endregion
    }
}
