/*
 * Base class for a script's single IF test. Subclasses supply a FunctionNumber and map their
 * settings onto Param1 to Param3, Comparator and CompareToValue, and InsertDB writes these as one
 * scriptIf row keyed by the owning Script's Id. The Script property keeps a two-way link with
 * Script.IfCondition. OppositeComparator negates a comparator through a second enum whose values
 * are swapped in pairs, and the subclass ToString also serves as the stored description.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure
{
    public abstract class ScriptIfCondition
    {
        #region Enums

        public enum CategoryType
        {
            none        = -1,
            all		    =  0,
            audit	    =  1,
            install     =  2,
            configure   =  3,
            protect     =  4,
            agent       =  5,
            helpDesk	=  6,
        }


        public enum ComparatorType
        {
            None = 0,
            Exists = 1,
            Absent = 2,
            Equals = 3,
            NotEquals = 4,
            GreaterThan = 5,
            GreaterThanOrEqualTo = 6,
            LessThan = 7,
            LessThanOrEqualTo = 8,
            Contains = 9,
            NotContains = 10
        }

        /// <summary>
        /// Each member name here carries the numeric value of its opposite in ComparatorType; for
        /// example, Exists = 2 because Absent is 2. OppositeComparator relies on this, so any new
        /// comparator needs an entry here with its partner's value.
        /// </summary>
        protected enum OppositeComparatorType
        {
            None = 0,
            Exists = 2,
            Absent = 1,
            Equals = 4,
            NotEquals = 3,
            GreaterThan = 8,
            LessThanOrEqualTo = 5,
            LessThan = 6,
            GreaterThanOrEqualTo = 7,
            Contains = 10,
            NotContains = 9,

        }

        public enum ReadWriteType
        {
            readOnly = 0,
            readWrite = 1,
            executeOnly = 2
        }

        public enum ShareAllType
        {
            privateScript = 0,
            publicScript = 1
        }

        #endregion

        private int _ScriptId;
        /// <summary>
        /// The parameters start empty rather than null, so an unset parameter is stored as an empty
        /// string.
        /// </summary>
        private string _Param1 = "";
        private string _Param2 = "";
        private string _Param3 = "";
        private ComparatorType _Comparator;
        private string _CompareToValue = "";

        /// <summary>
        /// Public fields copied into the scriptIf row by InsertDB, except Category, ContOnFail,
        /// RootScriptId and ScriptName, which it does not write.
        /// </summary>
        public int ScriptType;
        public CategoryType Category;
        public int OwnerId;
        public ReadWriteType ReadWrite;
        public ShareAllType ShareAll;
        public int ContOnFail;
        public int? RootScriptId;
        public string ScriptName = "NULL";
        private Script _Script;

        #region Properties

        public abstract int FunctionNumber { get; }


        #endregion

        #region Utility functions

        public static ComparatorType OppositeComparator(ComparatorType t)
        {
            // The lookup goes by number. For example, GreaterThan (5) finds LessThanOrEqualTo, the
            // name with value 5 in OppositeComparatorType, and parsing that name gives
            // ComparatorType.LessThanOrEqualTo. Every value from 0 to 10 has a match, and None
            // maps to itself.
            string oppositeString = Enum.GetName(typeof(OppositeComparatorType), t);
            return (ComparatorType)Enum.Parse(typeof(ComparatorType), oppositeString);
        }

        public static string ComparatorString(ComparatorType comparator)
        {
            // Display text used by the subclass ToString methods; values outside the enum fall
            // back to 'N/A', the same as None.
            switch (comparator)
            {
                case ComparatorType.None: return "N/A";
                case ComparatorType.Equals: return "==";
                case ComparatorType.Exists: return "Exists";
                case ComparatorType.Absent: return "Doesn't Exist";
                case ComparatorType.NotEquals: return "<>";
                case ComparatorType.GreaterThan: return ">";
                case ComparatorType.GreaterThanOrEqualTo: return ">=";
                case ComparatorType.LessThan: return "<";
                case ComparatorType.LessThanOrEqualTo: return "<=";
                case ComparatorType.Contains: return "Contains";
                case ComparatorType.NotContains: return "Doesn't Contain";
                default: return "N/A";
            }
        }

        #endregion

        public virtual Script Script
        {
            get { return _Script; }
            set
            {
                _Script = value;
                // The setter of Script.IfCondition assigns this object back through this property,
                // and this check stops the two setters calling each other without end. Reading
                // IfCondition on a script with no condition first creates an IfTrue, which is then
                // replaced here.
                if ((_Script != null) && (_Script.IfCondition != this))
                {
                    _Script.IfCondition = this;
                }
            }
        }

        public void InsertDB()
        {
            // scriptName, scriptCategory and contOnFail are written as NULL, and the description
            // comes from Description, which by default returns ToString.
            string sql = @"INSERT INTO scriptIf (scriptName, scriptId, ifFunction, ifFuncParam1, ifFuncParam2, ifFuncParam3, ifTest, testValue, scriptType, scriptCategory, scriptDescription, ownerId, readWrite, shareAll, contOnFail) " +
                " VALUES (NULL, @scriptId, @ifFunction, @ifFuncParam1, @ifFuncParam2, @ifFuncParam3, @ifTest, @testValue, @scriptType, NULL, @scriptDescription, @ownerId, @readWrite, @shareAll, NULL)"									
                ;

            // Script must be set. Reading Script.Id assigns a random unused id when the script has
            // none, and Script.CreateScript uses that same Id for the script's other rows.
            DB.GenericClient.ExecuteNonQuery(              
                new System.Data.SqlClient.SqlCommand(sql)
                {
                    Parameters = {
                       new System.Data.SqlClient.SqlParameter("scriptId", Script.Id),
                       new System.Data.SqlClient.SqlParameter("ifFunction", FunctionNumber),
                       new System.Data.SqlClient.SqlParameter("ifFuncParam1", Param1),
                       new System.Data.SqlClient.SqlParameter("ifFuncParam2", Param2),
                       new System.Data.SqlClient.SqlParameter("ifFuncParam3", Param3),
                       new System.Data.SqlClient.SqlParameter("ifTest", (int)Comparator),
                       new System.Data.SqlClient.SqlParameter("testValue", CompareToValue),
                       new System.Data.SqlClient.SqlParameter("scriptType", ScriptType),
                       new System.Data.SqlClient.SqlParameter("scriptDescription", Description),
                       new System.Data.SqlClient.SqlParameter("ownerId", OwnerId),
                       new System.Data.SqlClient.SqlParameter("readWrite", ReadWrite),
                       new System.Data.SqlClient.SqlParameter("shareAll", ShareAll)
                 }});
        }


        public virtual string Description
        {
            get { return ToString(); }
        }

        /// <summary>
        /// Subclasses expose these through named properties, and IfUserAnswersYes overrides Param1
        /// to pack several values into it.
        /// </summary>
        protected virtual string Param1
        {
            get { return _Param1; }
            set { _Param1 = value; }
        }

        protected virtual string Param2
        {
            get { return _Param2; }
            set { _Param2 = value; }
        }

        protected virtual string Param3
        {
            get { return _Param3; }
            set { _Param3 = value; }
        }

        public virtual ComparatorType Comparator
        {
            get { return _Comparator; }
            set { _Comparator = value; }
        }

        public virtual string CompareToValue
        {
            get { return _CompareToValue; }
            set { _CompareToValue = value; }
        }

        protected virtual int ScriptId
        {
            get { return _ScriptId; }
            set { _ScriptId = value; }
        }

        /// <summary>
        /// Null means the condition has no negated form; IfRegistryValue and IfVariable override
        /// this.
        /// </summary>
        public virtual ScriptIfCondition OppositeIfCondition
        {
            get { return null; }
        }

        #region Object overrides

        public override abstract string ToString();

        #endregion
    }
}
