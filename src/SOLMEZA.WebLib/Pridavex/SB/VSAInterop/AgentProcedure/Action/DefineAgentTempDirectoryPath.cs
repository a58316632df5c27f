/*
 * Defines a procedure variable holding the agent temp directory; it reports the AgentTempDir type
 * code, so the inherited Param1 reads as "10" while VariableName stays in Param3.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class DefineAgentTempDirectoryPath : DefineVariableBase
    {
        public DefineAgentTempDirectoryPath() {
        }

        public DefineAgentTempDirectoryPath(String variableName) {
            VariableName = variableName;
        }

        public override VariableTypeEnum VariableType
        {
            get
            {
                return VariableTypeEnum.AgentTempDir;
            }
        }

        public override string ToString()
        {
            return String.Format("Var {0} = [Agent Temp Directory]", VariableName);
        }
    }
}
