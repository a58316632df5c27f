/*
 * Describes copying a directory to the agent, with the target in Param1 and the source in Param2.
 * Both path properties are protected, so code outside the class hierarchy can set them only
 * through the two-argument constructor.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class WriteDirectory : ScriptAction
    {
        public WriteDirectory() {
        }

        /// <summary>
        /// The source is assigned first but lands in Param2, so the argument order does not match
        /// the slot order.
        /// </summary>
        public WriteDirectory(String sourcePath, String targetPath) {
            SourcePath = sourcePath;
            TargetPath = targetPath;
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.WriteDirectory;
            }
        }

        protected virtual string SourcePath
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        protected virtual string TargetPath
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public override string ToString()
        {
            return String.Format("Write kserver directory '{0}' to client directory {1}{2}", SourcePath, TargetPath,
                                 ContinueOnFailureString);
        }
    }
}
