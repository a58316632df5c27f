/*
 * Describes starting another procedure by id, either immediately or after a delay. Param1 is the
 * target id, Param3 is the numeric DelayUnit, and Param2 carries the delay either as a number or
 * as a variable name wrapped in '#'. Setting Delay clears DelayVariable, but setting DelayVariable
 * leaves Delay untouched. Param2 and ToString prefer the variable whenever it is non-empty.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class ExecuteScript : ScriptAction
    {
        /// <summary>
        /// Null or empty means the numeric Delay is used instead.
        /// </summary>
        private String _DelayVariable;
        private Int64 _TargetScriptId;

        public enum DelayUnitEnum
        {
            Immediate = 0,
            Minutes = 1,
            Hours = 2,
            Days = 3,
        }

        private DelayUnitEnum _DelayUnit;
        private float _Delay;

        public ExecuteScript() {
        }

        public ExecuteScript(Int64 targetScriptId) : this(targetScriptId, 0, DelayUnitEnum.Immediate) {
        }

        public ExecuteScript(Int64 targetScriptId, float delay, DelayUnitEnum delayUnit)
            : this() {
            TargetScriptId = targetScriptId;
            Delay = delay;
            DelayUnit = delayUnit;
        }

        public ExecuteScript(Int64 targetScriptId, string delayVariable, DelayUnitEnum delayUnit)
            : this() {
            TargetScriptId = targetScriptId;
            DelayVariable = delayVariable;
            DelayUnit = delayUnit;
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.ExecuteScript;
            }
        }

        protected override string Param3
        {
            get { return ((int)DelayUnit).ToString(); }
        }

        public virtual Int64 TargetScriptId
        {
            get { return _TargetScriptId; }
            set { _TargetScriptId = value; }
        }

        protected override string Param1
        {
            get { return _TargetScriptId.ToString(); }
        }

        protected override string Param2
        {
            get
            {
                // For example, Delay 2.5 with no variable gives "2.5", and DelayVariable "wait"
                // gives "#wait#". float.ToString follows the current culture's decimal separator.
                if (String.IsNullOrEmpty(DelayVariable))
                    return Delay.ToString();
                return "#" + DelayVariable + "#";
            }
            set
            {
                // Drops the first and last characters, so "#wait#" becomes "wait"; Delay keeps its
                // previous value.
                if (value.StartsWith("#")) {
                    DelayVariable = value.Substring(1, value.Length - 2);
                	return;
				}
                
                // Plain text is parsed by Convert.ToSingle under the current culture, and the
                // Delay setter then clears DelayVariable.
                Delay = Convert.ToSingle(value);
            }
        }

        public virtual float Delay
        {
            get { return _Delay; }
            // Clearing _DelayVariable here is what lets a numeric delay reach Param2.
            set { _Delay = value; _DelayVariable = ""; }
        }

        public virtual DelayUnitEnum DelayUnit
        {
            get { return _DelayUnit; }
            set { _DelayUnit = value; }
        }

        public virtual string DelayVariable
        {
            get { return _DelayVariable; }
            set { _DelayVariable = value; }
        }


        public override string ToString()
        {
            // The unit is printed by its enum name, so a 3-hour delay reads "after 3 Hours(s)".
            return string.Format("Execute script with id #{0} {1}", TargetScriptId,
                DelayUnit == DelayUnitEnum.Immediate
                ? "immediately"
                : string.Format("after {0} {1}(s)", String.IsNullOrEmpty(DelayVariable) ? Delay.ToString() : DelayVariable, DelayUnit));
        }
    }
}
