/*
 * Condition that compares a script variable, named in Param1, with CompareToValue using a chosen
 * comparator, and reports function number 8. Its Exists and Absent forms leave the value out of
 * the text, and it can build its own negation.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.IfCondition
{
    /// <summary>
    /// Concrete scriptIf class for script variables
    /// </summary>
    public class IfVariable : ScriptIfCondition
    {
        #region Constructors
        /// <summary>
        /// Leaves the comparator at the base default, None, until one is set.
        /// </summary>
        public IfVariable()
        {
        }

        /// <summary>
        /// Constructor that takes name of variable to check, comparator of choice, and value to compare to
        /// </summary>
        public IfVariable(string variableName, ComparatorType comparator, string compareToValue)
            : this()
        {
            VariableName = variableName;
            Comparator = comparator;
            CompareToValue = compareToValue;
        }
        #endregion

        #region Properties

        public override int FunctionNumber
        {
            get { return 8; }
        }

        public virtual new ComparatorType Comparator
        {
            get { return base.Comparator; }
            set { base.Comparator = value; }
        }

        public virtual string VariableName
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public override string ToString()
        {
            // Exists and Absent need no operand. For example, variable 'v' with GreaterThan and
            // '5' gives "Variable 'v' > '5'", while Absent gives "Variable 'v' Doesn't Exist".
            if ((Comparator == ComparatorType.Exists) || (Comparator == ComparatorType.Absent))
            {
                return string.Format("Variable '{0}' {1}",
                    VariableName, ComparatorString(Comparator));
            }
            return string.Format("Variable '{0}' {1} '{2}'",
                VariableName, ComparatorString(Comparator), CompareToValue);
        }

        public virtual new string CompareToValue
        {
            get { return base.CompareToValue; }
            set { base.CompareToValue = value; }
        }
        #endregion

        #region Object Overrides

        public override ScriptIfCondition OppositeIfCondition
        {
            get
            {
                // For example, a test using NotContains yields a copy using Contains. Only the
                // name, compare value and comparator are carried over, and no Script is attached.
                IfVariable oppositeSif = new IfVariable();
                oppositeSif.VariableName = VariableName;
                oppositeSif.CompareToValue = CompareToValue;

                oppositeSif.Comparator = OppositeComparator(Comparator);
                return oppositeSif;
            }
        }

        #endregion
    }
}
