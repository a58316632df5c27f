/*
 * Describes pausing a procedure for a number of seconds. The duration lives in its own field and
 * is emitted as Param1 text only on read. The constructor that takes an OsFilterType also stores
 * that value's number in OSTypeNum.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class Pause : ScriptAction
    {
        private Int32 _SecondsDuration;

        public Pause() {
        }

        /// <summary>
        /// Any Int32 is accepted as given, including zero or negative values.
        /// </summary>
        public Pause(Int32 duration) {
            _SecondsDuration = duration;
        }

        public Pause(Int32 duration, OsFilterType osType) {
            _SecondsDuration = duration;
            OSTypeNum = (int) osType;
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.PauseScript;
            }
        }

        protected override string Param1
        {
            get { return _SecondsDuration.ToString(); }
        }

        public virtual Int32 SecondsDuration
        {
            get { return _SecondsDuration; }
            set { _SecondsDuration = value; }
        }

        public override string ToString()
        {
            return String.Format("Pause for {0} seconds", SecondsDuration);
        }
    }
}
