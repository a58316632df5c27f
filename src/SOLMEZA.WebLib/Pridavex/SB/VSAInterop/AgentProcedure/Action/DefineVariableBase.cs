/*
 * Base for actions that assign a procedure variable. Every subclass reports ActionType
 * GetVariable. Param1 is computed from VariableType on each read rather than stored, so a subclass
 * picks the kind of variable only by overriding VariableType. VariableName lives in Param3, and
 * Param2 is left for subclasses to hold the value.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public abstract class DefineVariableBase : ScriptAction
    {
        /// <summary>
        /// These numbers are what Param1 emits, for example AgentTempDir becomes "10", so
        /// renumbering a member changes the emitted code.
        /// </summary>
        public enum VariableTypeEnum
        {
            RegistryValue = 0,
            FileContent = 1,
            Constant = 2,
            AgentInstallDir = 3,
            AgentInstallDrive = 4,
            UserTempDir = 5,
            AgentFullName = 6,
            FileVersionNumber = 7,
            FileSize = 8,
            FileLastModifiedDate = 9,
            AgentTempDir = 10,
            SQLViewData = 11,
            WMIProperty = 12,
            ExpressionValue = 13,
            AgentGuid = 14,
            RegistryValue64Bit = 15,
            ScriptPrompt = 16
        }

        public virtual VariableTypeEnum VariableType
        {
            get { return VariableTypeEnum.Constant; }
            // The setter discards its input; only an override changes the reported type.
            set { }
        }

        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.GetVariable; }
            set { }
        }

        protected override string Param1
        {
            get { return ((int) VariableType).ToString(); }
        }

        public virtual String VariableName
        {
            get { return Param3; }
            set { Param3 = value; }
        }
    }
}
