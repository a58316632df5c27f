/*
 * Defines a procedure variable holding the agent install directory; it adds only the
 * AgentInstallDir type code to DefineVariableBase, which turns that code into Param1 and keeps
 * VariableName in Param3.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class DefineAgentInstallDirectoryPath : DefineVariableBase
    {
        public DefineAgentInstallDirectoryPath() {
        }

        public DefineAgentInstallDirectoryPath(String variableName) {
            VariableName = variableName;
        }

        public override VariableTypeEnum VariableType
        {
            get
            {
                return VariableTypeEnum.AgentInstallDir;
            }
        }

        public override string ToString()
        {
            return String.Format("Var {0} = [Agent Install Directory]", VariableName);
        }
    }
}
