using System.Collections.Generic;
using System.Data;
using Valtania.DB.SQL;

namespace Pridavex.Utility
{
    /// <summary>
    /// Statements on the VSA database (through SQLClientExecute); parameter names without "@".
    /// </summary>
    public static class DBGateway
    {
        /// <summary>
        /// The SQL runs as written; values belong in the parameters dictionary.
        /// </summary>
        public static DataTable ExecuteStatementForDataTable(string sql)
        {
            return SQLClientExecute.FillOperation(sql);
        }

        public static DataTable ExecuteStatementForDataTable(string sql, Dictionary<string, object> parameters)
        {
            return SQLClientExecute.FillOperation(sql, parameters);
        }

        public static DataTable ExecuteStatementForDataTable(string sql, string connectionString, Dictionary<string, object> parameters)
        {
            // Uses a new factory for the given connection string; the other overloads leave the
            // connection choice to SQLClientExecute.
            return SQLClientExecute.FillOperation(new SQLClientConnectionFactory(connectionString), sql, parameters);
        }

        /// <returns>null when there is no row or the value is NULL</returns>
        public static string ExecuteScalarString(string sql, Dictionary<string, object> parameters)
        {
            return SQLClientExecute.ScalarOperation<string>(sql, parameters);
        }

        /// <returns>0 when there is no row or the value is NULL</returns>
        public static int ExecuteScalarInt32(string sql, Dictionary<string, object> parameters)
        {
            return SQLClientExecute.ScalarOperation<int>(sql, parameters);
        }
    }
}
