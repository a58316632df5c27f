/*
 * Runs statements on the database through one shared connection factory and one shared operation
 * factory. Every public call ends in Execute, which opens a connection, begins a transaction, adds
 * the parameters, runs the operation it was given, and commits. On any failure it rolls back and
 * rethrows. The scalar, non-query, fill and reader calls differ only in that operation.
 * ReaderOperation first copies the rows into a DataTable, so its callback only runs after Execute
 * has returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Valtania.DB.SQL
{
    [CoverageExclude]
    public class SQLClientExecuteException : Exception
    {
        public SQLClientExecuteException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Runs statements on the VSA database, each on its own connection and in its own transaction.
    /// Parameter names are given without "@"; a failing statement throws SQLClientExecuteException.
    /// </summary>
    public static class SQLClientExecute
    {
        /// <summary>
        /// With a null connection string, the factory looks up the program's connection string each
        /// time a connection opens.
        /// </summary>
        private static readonly ISQLConnectionFactory s_connections = new SQLClientConnectionFactory(null);
        private static readonly ISQLOperationFactory s_operations = new SQLClientOperationFactory();

        public static int NonQueryOperation(string sql)
        {
            return NonQueryOperation(sql, null);
        }

        public static int NonQueryOperation(SQLCommand command)
        {
            // Only the command's text is used, so the statement runs without parameters.
            return NonQueryOperation(command.CommandText, null);
        }

        public static int NonQueryOperation(string sql, Dictionary<string, object> parameters)
        {
            return Execute(s_connections, sql, parameters, s_operations.ExecuteNonQuery);
        }

        public static DataTable FillOperation(string sql)
        {
            return FillOperation(sql, null);
        }

        public static DataTable FillOperation(string sql, Dictionary<string, object> parameters)
        {
            return FillOperation(s_connections, sql, parameters);
        }

        /// <summary>
        /// The connection factory can be passed in, so a caller inside the assembly can fill from
        /// another connection string.
        /// </summary>
        internal static DataTable FillOperation(ISQLConnectionFactory connections, string sql, Dictionary<string, object> parameters)
        {
            return Execute(connections, sql, parameters, delegate(SqlCommand command)
            {
                DataTable dt = new DataTable();
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                {
                    s_operations.Fill(adapter, dt);
                }
                // Under SQLClientOperationFactory, this hands back the filled table unchanged.
                return s_operations.ReturnDataTable(dt);
            });
        }

        public static object ScalarOperation(string sql, Dictionary<string, object> parameters)
        {
            return Execute(s_connections, sql, parameters, s_operations.ExecuteScalar);
        }

        public static T ScalarOperation<T>(string sql)
        {
            return ScalarOperation<T>(sql, null);
        }

        /// <summary>
        /// The first column of the first row as T; no row or NULL gives null for a class, else what Transform.To gives (0, false, DateTime.MinValue..).
        /// </summary>
        public static T ScalarOperation<T>(string sql, Dictionary<string, object> parameters)
        {
            object result = ScalarOperation(sql, parameters);
            if ((result == null || result == DBNull.Value) && !typeof(T).IsValueType)
            {
                return default(T);
            }
            return Transform.To<T>(result);
        }

        public static void ReaderOperation(string sql, Action<DataRow> forEachRow)
        {
            ReaderOperation(sql, null, forEachRow);
        }

        /// <summary>
        /// Reads all rows, closes the connection, then calls back once per row (so the callback may run SQL itself).
        /// </summary>
        public static void ReaderOperation(string sql, Dictionary<string, object> parameters, Action<DataRow> forEachRow)
        {
            DataTable dt = Execute(s_connections, sql, parameters, delegate(SqlCommand command)
            {
                using (DbDataReader reader = s_operations.ExecuteReader(command))
                {
                    // The columns come from the reader's metadata before any row is read; each
                    // Read then appends one row to that table.
                    DataTable rows = s_operations.GetMetaDataTable(reader);
                    while (reader.Read())
                    {
                        s_operations.GetRowFromReader(rows, reader);
                    }
                    return rows;
                }
            });
            // This loop is outside Execute, so an exception thrown by the callback is not wrapped
            // in SQLClientExecuteException and rolls nothing back.
            foreach (DataRow row in dt.Rows)
            {
                forEachRow(row);
            }
        }

        private static T Execute<T>(ISQLConnectionFactory connections, string sql, Dictionary<string, object> parameters, Func<SqlCommand, T> operation)
        {
            try
            {
                // The SQLConnection constructor opens the connection, and the using block closes
                // it even when the operation or the commit throws.
                using (SQLConnection conn = new SQLConnection(connections))
                {
                    ISQLTransactionFactory transaction = new SQLClientTransactionFactory();
                    transaction.Init(conn);
                    try
                    {
                        using (SqlCommand command = new SqlCommand(sql, conn.Connection, transaction.GetSQLTransaction()))
                        {
                            AddParameters(command, parameters);
                            // The result is taken before the commit, so if the commit fails the
                            // result is discarded and the catch below rolls back.
                            T result = operation(command);
                            transaction.Commit();
                            return result;
                        }
                    }
                    catch
                    {
                        // A rollback failure is swallowed, so the bare throw passes on the
                        // original exception with its stack trace.
                        try { transaction.Rollback(); } catch (Exception) { }
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures from opening the connection, the operation, or the commit all land
                // here. Message M becomes M, a newline, then "sql: [" plus the statement plus "]",
                // and the original exception is kept as the inner one.
                throw new SQLClientExecuteException(e.Message + Environment.NewLine + "sql: [" + sql + "]", e);
            }
        }

        private static void AddParameters(SqlCommand command, Dictionary<string, object> parameters)
        {
            if (parameters == null)
            {
                return;
            }
            foreach (KeyValuePair<string, object> param in parameters)
            {
                // A null value is turned into DBNull so that AddWithValue sends SQL NULL.
                object value = param.Value ?? DBNull.Value;
                if (value is Enum)
                {
                    // An enum is sent as its underlying integer. For example, an int-based enum
                    // member numbered 2 goes as int 2, not as its name.
                    value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
                }
                // The "@" is added here, so a key "adminId" binds to @adminId in the statement.
                command.Parameters.AddWithValue("@" + param.Key, value);
            }
        }
    }
}
