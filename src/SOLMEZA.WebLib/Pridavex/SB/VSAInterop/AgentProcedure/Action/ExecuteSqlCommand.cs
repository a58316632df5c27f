/*
 * Carries a SQL statement as a constant variable definition. The statement is stored in the
 * inherited Value slot (Param2) behind a "+++SQLCMD:" prefix. VariableName either names the
 * variable that receives the result or holds a fixed placeholder, which ReturnsValue treats as
 * meaning no result is wanted.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class ExecuteSqlCommand : DefineConstant
    {
        private static String SQLCMD = "+++SQLCMD:";
        private static String PLACEHOLDER = "SqlCommandPlaceholder";

        public ExecuteSqlCommand() {
        }

        public ExecuteSqlCommand(String variableName, String sqlCommand) {
            VariableName = variableName;
            SqlCommand = sqlCommand;
        }

        public ExecuteSqlCommand(String sqlCommand) : this(PLACEHOLDER, sqlCommand) {
        }

        public virtual String SqlCommand
        {
            // Cuts off the first ten characters, the prefix length, so Value must already begin
            // with the prefix.
            get { return Value.Substring(SQLCMD.Length); /* Remove prefix */ }
            set
            {
                var sb = new StringBuilder();
                // The prefix is added only when missing, so text that already carries it is not
                // prefixed twice.
                if (!value.StartsWith(SQLCMD))
                    sb.Append(SQLCMD);
                // For example, "SELECT 1\r\n    FROM t" is stored after the prefix as "SELECT 1
                // FROM t".
                sb.Append(new Regex(@"\r?\n[ \t]*").Replace(value.Trim(), " "));  // Transform pretty printing into linear SQL
                Value = sb.ToString();
            }
        }

        public virtual bool ReturnsValue
        {
            get { return VariableName != PLACEHOLDER; }
        }

        public override string ToString()
        {
            if (!ReturnsValue)
                return string.Format("Execute SQL: {0} ", SqlCommand);

            return string.Format("Var '{0}' = SQL RESULT: {1}", VariableName, SqlCommand);
        }
    }
}
