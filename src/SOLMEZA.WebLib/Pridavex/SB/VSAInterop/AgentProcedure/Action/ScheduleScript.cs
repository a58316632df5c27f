/*
 * Describes scheduling another procedure, held as a Script object rather than an id. Param1 and
 * Param2 are computed on read from TargetScript.Id and Delay, so TargetScript must be set before
 * they or ToString are read. The single-argument constructor uses a delay of 0.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class ScheduleScript : ScriptAction
    {
        Script _TargetScript;
        float _Delay;

        public ScheduleScript() {
        }

        public ScheduleScript(Script script, Int32 minutesDelay)
            : this() {
            TargetScript = script;
            Delay = minutesDelay;
        }

        public ScheduleScript(Script script) : this(script, 0) { }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.ScheduleScript;
            }
        }

        public virtual Script TargetScript
        {
            get { return _TargetScript; }
            set { _TargetScript = value; }
        }

        public virtual float Delay
        {
            get { return _Delay; }
            set { _Delay = value; }
        }

        protected override string Param1
        {
            get { return TargetScript.Id.ToString(); }
        }

        protected override string Param2
        {
            get { return Delay.ToString(); }
        }

        public override string ToString()
        {
            // A zero delay prints "immediately"; otherwise a delay of 15 prints "after 15
            // minute(s)". Either text fills the second quoted slot.
            return string.Format("Schedule script '{0}' on agent '{1}'", TargetScript.Name,
                Delay == 0 ? "immediately" : string.Format("after {0} minute(s)", Delay));
        }

    }
}
