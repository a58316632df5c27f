/*
 * Defines a procedure variable set to a fixed string: the base class keeps VariableName in Param3
 * and emits the Constant type code as Param1, while the constant itself is kept in Param2 through
 * Value.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class DefineConstant : DefineVariableBase
    {
        public DefineConstant() {
        }

        public DefineConstant(String variableName, String value) {
            VariableName = variableName;
            Value = value;
        }

        public override VariableTypeEnum VariableType
        {
            get
            {
                return VariableTypeEnum.Constant;
            }
        }

        public virtual String Value
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public override string ToString()
        {
            return String.Format("Var {0} = '{1}'", VariableName, Value);
        }
    }
}
