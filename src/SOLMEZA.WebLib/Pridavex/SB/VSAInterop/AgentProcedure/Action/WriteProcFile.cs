/*
 * Laid out like WriteDLL: the target goes to Param1, the source to Param2, and the save flag to
 * Param3 as invariant number text, so SkipIfExists is stored as "1". It differs only in the action
 * type and in ToString, which appends the ActionType name straight after the target path.
 */
using System;
using System.Globalization;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class WriteProcFile : ScriptAction
    {
        /// <summary>
        /// The numbers match WriteDLL's SaveFlagType, but the two enums are separate types, so one
        /// cannot be passed for the other without a cast.
        /// </summary>
        public enum SaveFlagType
        {
            SkipIfCurrent = 0,
            SkipIfExists = 1,
            ForceUpdate = 2
        }

        public WriteProcFile() {
        }

        public WriteProcFile(string sourcePath, string targetPath, SaveFlagType saveFlag) {
            SourcePath = sourcePath;
            TargetPath = targetPath;
            SaveFlag = ((int) saveFlag).ToString(CultureInfo.InvariantCulture);
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.WriteProcFile;
            }
        }


        public virtual string TargetPath
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual string SourcePath
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public virtual string SaveFlag
        {
            get { return Param3; }
            set { Param3 = value; }
        }

        public override string ToString()
        {
            return String.Format("Write Proc File (Mac) '{0}' to client file {1}{2}{3}", SourcePath, TargetPath,
                                 ActionType.ToString(), ContinueOnFailureString);
        }
    }
}
