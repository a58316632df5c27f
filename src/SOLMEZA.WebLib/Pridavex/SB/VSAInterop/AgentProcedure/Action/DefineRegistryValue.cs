/*
 * Defines a procedure variable read from the registry: RegKey keeps the key path in Param2, the
 * base class keeps the name in Param3, and Param1 carries the RegistryValue type code, which is
 * "0".
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class DefineRegistryValue : DefineVariableBase
    {
        public DefineRegistryValue() {
        }

        public DefineRegistryValue(String variableName, String regKey) {
            VariableName = variableName;
            RegKey = regKey;
        }

        public override VariableTypeEnum VariableType
        {
            get
            {
                return VariableTypeEnum.RegistryValue;
            }
        }

        public virtual String RegKey
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public override string ToString()
        {
            return String.Format("Var {0} = '[registry value at '{1}']", VariableName, RegKey);
        }
    }
}
