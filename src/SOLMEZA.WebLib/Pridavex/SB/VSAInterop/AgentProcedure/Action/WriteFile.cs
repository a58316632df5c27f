/*
 * Describes copying a file to the agent. The target is kept in Param1 and the source in Param2,
 * the reverse of the constructor's argument order. TargetPathRelative picks between two action
 * type codes each time ActionType is read.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class WriteFile : ScriptAction
    {
        private Boolean _RelativeToDir;

        public WriteFile() {
        }

        public WriteFile(String sourcePath, String targetPath) {
            SourcePath = sourcePath;
            TargetPath = targetPath;
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                // True reports WriteFileInDirectoryPath and false, the default, reports WriteFile;
                // the flag is not stored in any Param slot.
                return (TargetPathRelative) ? ActionTypeEnum.WriteFileInDirectoryPath : ActionTypeEnum.WriteFile;
            }
        }

        public virtual bool TargetPathRelative
        {
            get { return _RelativeToDir; }
            set { _RelativeToDir = value; }
        }

        public virtual String TargetPath
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual String SourcePath
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public override string ToString()
        {
            return String.Format("Write kserver file '{0}' to client file {1}{2}", SourcePath, TargetPath,
                                 ContinueOnFailureString);
        }
    }
}
