/*
 * Like ExecuteSqlCommand, but it keeps the prefixed SQL in VariableName (Param3) rather than
 * Value, and fixes Value at "0". The parameterless constructor runs the SqlCommand setter with an
 * empty string, so VariableName starts as the bare prefix and SqlCommand reads back empty.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class ExecuteSqlCommandAndIgnoreValue : DefineConstant
    {
        private static String SQLCMD = "+++SQLCMD:";

        public ExecuteSqlCommandAndIgnoreValue() {
            Value = "0";
            SqlCommand = string.Empty;
        }

        public ExecuteSqlCommandAndIgnoreValue(String sqlCommand) : this() {
            SqlCommand = sqlCommand;
        }

        public virtual String SqlCommand
        {
            get { return VariableName.Substring(SQLCMD.Length); /* Remove prefix */ }
            set
            {
                var sb = new StringBuilder();
                if (!value.StartsWith(SQLCMD))
                    sb.Append(SQLCMD);
                // Besides spaces and tabs, the character class also consumes '|' characters that
                // follow a line break.
                sb.Append(new Regex(@"\r?\n[ |\t]*").Replace(value.Trim(), " "));  // Transform pretty printing into linear SQL
                VariableName = sb.ToString();
            }
        }

        public override String ToString()
        {
            return string.Format("Execute SQL: {0} ", SqlCommand);
        }
    }
}
