/*
 * Describes adding a line to the procedure log, with the text kept in Param1.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class WriteScriptLogEntry : ScriptAction
    {
        public WriteScriptLogEntry() {
        }

        public WriteScriptLogEntry(String format, params Object[] formatObjects) {
            // The text is formatted once here by String.Format, so literal braces must be doubled
            // or the call throws. Setting Message later stores text exactly as given.
            Param1 = String.Format(format, formatObjects);
        }

        public string Message
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.WriteScriptLogEntry;
            }
        }

        public override string ToString()
        {
            return String.Format("Write script log entry: '{0}'", Message);
        }
    }
}
