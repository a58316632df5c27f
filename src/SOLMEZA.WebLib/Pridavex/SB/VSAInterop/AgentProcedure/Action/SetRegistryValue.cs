/*
 * Describes writing a registry value. The key goes to Param1, the value as text to Param2, and the
 * value type name to Param3. The int overload formats the number with the invariant culture and
 * picks REG_DWORD; the string overload picks REG_SZ.
 */
using System;
using System.Globalization;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class SetRegistryValue : ScriptAction
    {
        public enum ValueTypeEnum
        {
            REG_SZ = 0,
            REG_DWORD = 1,
            REG_BINARY = 2
        }

        public SetRegistryValue() {
        }

        public SetRegistryValue(String regKey, String value, ValueTypeEnum valueType)
            : this() {
            RegKey = regKey;
            Value = value;
            ValueType = valueType;
        }

        public SetRegistryValue(String regKey, int value)
            : this(regKey, value.ToString(CultureInfo.InvariantCulture), ValueTypeEnum.REG_DWORD) {
        }

        public SetRegistryValue(String regKey, String value)
            : this(regKey, value, ValueTypeEnum.REG_SZ) {
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.SetRegistryValue;
            }
        }

        public virtual String RegKey
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual String Value
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public virtual ValueTypeEnum ValueType
        {
            // Enum.Parse also accepts numeric text, so a Param3 of "1" reads as REG_DWORD; null or
            // an unknown name throws.
            get { return (ValueTypeEnum) Enum.Parse(typeof (ValueTypeEnum), Param3); }
            // Stores the member name, such as "REG_DWORD", not its number.
            set { Param3 = value.ToString(); }
        }

        public override string ToString()
        {
            return String.Format("Set Registry value '{0}' = '{1}' of type '{2}'", RegKey, Value, ValueType);
        }
    }
}
