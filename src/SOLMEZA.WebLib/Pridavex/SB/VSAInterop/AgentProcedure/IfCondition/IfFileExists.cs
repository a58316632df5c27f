/*
 * Condition that checks for a file: the path is kept in Param1 and the comparator is Exists. The
 * function number written to the database depends on PathRelative, which defaults to false here.
 */
using System;
using System.IO;

namespace Pridavex.SB.VSAInterop.AgentProcedure.IfCondition
{
    public class IfFileExists : ScriptIfCondition
    {
        private bool _RelativeToDir;

        #region Properties

        public override int FunctionNumber
        {
            get
            {
                // With PathRelative left at its default of false this gives 3; setting it to true
                // gives 4, the same two codes that IfFileExistsInDirPath uses.
                return PathRelative ? 4 : 3;
            }
        }
        #endregion

        #region Constructors
        public IfFileExists()
        {
            Comparator = ComparatorType.Exists;
        }

        public IfFileExists(string filePath)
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
        /// If true, test if file exists relative to working directory; if false (default), test if absolute path exists.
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
