/*
 * Defines a procedure variable filled with the agent's full name; it supplies the AgentFullName
 * type code, and ToString labels the value as the machine and group pair.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class DefineAgentName : DefineVariableBase
    {
        public DefineAgentName() {
        }

        public DefineAgentName(String variableName) {
            VariableName = variableName;
        }

        public override VariableTypeEnum VariableType
        {
            get
            {
                return VariableTypeEnum.AgentFullName;
            }
        }

        public override string ToString()
        {
            return String.Format("Var {0} = [Agent Machine.Group]", VariableName);
        }
    }
}
