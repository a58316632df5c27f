/*
 * Describes a delete-file action whose target path is kept in Param1. The TargetPathRelative flag
 * is evaluated each time ActionType is read, so changing it after construction switches the
 * reported action type without touching the path.
 */
using System;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class DeleteFile : ScriptAction
    {
        private Boolean _RelativeToDir;

        public DeleteFile() {
        }

        public DeleteFile(String targetPath) {
            TargetPath = targetPath;
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                // True reports DeleteFileInDirectoryPath; the default false reports plain
                // DeleteFile.
                return (TargetPathRelative) ? ActionTypeEnum.DeleteFileInDirectoryPath : ActionTypeEnum.DeleteFile;
            }
        }

        public virtual bool TargetPathRelative
        {
            get { return _RelativeToDir; }
            set { _RelativeToDir = value; }
        }

        public virtual string TargetPath
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public override string ToString()
        {
            return String.Format("Delete file '{0}' {1}", TargetPath, ContinueOnFailureString);
        }
    }
}
