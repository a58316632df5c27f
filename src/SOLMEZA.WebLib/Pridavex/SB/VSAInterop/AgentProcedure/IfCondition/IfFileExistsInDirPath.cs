/*
 * Condition that checks for a file in the same way as IfFileExists, with the path in Param1 and an
 * Exists comparator. Its relative flag starts as true, so a new instance reports function number
 * 4.
 */
using System;
using System.IO;

namespace Pridavex.SB.VSAInterop.AgentProcedure.IfCondition
{
    public class IfFileExistsInDirPath : ScriptIfCondition
    {

        #region Properties

        public override int FunctionNumber
        {
            get
            {
                // Only PathRelative picks the code: true gives 4 and false gives 3. ToString does
                // not show which mode is set.
                return PathRelative ? 4 : 3;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Starts as true, unlike in IfFileExists, so the relative-path function code is the
        /// default.
        /// </summary>
        private bool _RelativeToDir = true;

        public IfFileExistsInDirPath()
        {
            Comparator = ComparatorType.Exists;
        }

        public IfFileExistsInDirPath(string filePath)
            : this()
        {
            FilePath = filePath;
        }
        #endregion

        #region Convenience methods & properties

        public virtual string FilePath
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        /// <summary>
        /// If true (default), test if file exists relative to working directory; if false, test if absolute path exists.
        /// </summary>
        public virtual bool PathRelative
        {
            get { return _RelativeToDir; }
            set { _RelativeToDir = value; }
        }

        #endregion

        #region Object Overrides

        public override string ToString()
        {
            return string.Format("File '{0}' Exists", FilePath);
        }

        #endregion
    }
}
