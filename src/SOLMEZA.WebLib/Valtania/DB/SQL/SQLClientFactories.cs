/*
 * Supplies the concrete pieces that SQLClientExecute plugs together. A connection factory opens
 * and closes plain SqlConnections. An operation factory forwards each call to ADO.NET and builds a
 * DataTable from a reader. A holder keeps one SqlTransaction. Init must run first, because the
 * transaction field is set only there.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Valtania.DB.SQL
{
    /// <summary>
    /// Connections to the VSA database: the given connection string, else the program's one.
    /// </summary>
    public class SQLClientConnectionFactory : ISQLConnectionFactory
    {
        private string m_connectionString;

        public SQLClientConnectionFactory(string connectionString)
        {
            m_connectionString = connectionString;
        }

        public void Open(SqlConnection conn) { conn.Open(); }
        public void Close(SqlConnection conn) { conn.Close(); }

        public string GetConnectionString()
        {
            // Because of this fallback, a factory built with null, as SQLClientExecute's is, reads
            // the program's connection string on every call.
            return m_connectionString ?? Pridavex.Utility.ConnectionString.ConnectionFactory.ConnectionString;
        }
    }

    public class SQLClientOperationFactory : ISQLOperationFactory
    {
        public void Fill(SqlDataAdapter sqlAdapter, DataTable dt) { sqlAdapter.Fill(dt); }
        public object ExecuteScalar(SqlCommand sqlCommand) { return sqlCommand.ExecuteScalar(); }
        public int ExecuteNonQuery(SqlCommand sqlCommand) { return sqlCommand.ExecuteNonQuery(); }
        /// <summary>
        /// Hands back the same table, untouched.
        /// </summary>
        public DataTable ReturnDataTable(DataTable dt) { return dt; }
        public DbDataReader ExecuteReader(SqlCommand command) { return command.ExecuteReader(); }

        public DataTable GetMetaDataTable(DbDataReader r)
        {
            DataTable dt = new DataTable();
            for (int i = 0; i < r.FieldCount; ++i)
            {
                // same naming as SqlDataAdapter.Fill: unnamed columns become Column1.., repeated names name1..
                string name = r.GetName(i);
                string unique = name;
                // Worked example: for columns id, id, id the names become id, id1 and id2. The
                // third column tries id1, finds it taken, then takes id2. An empty name skips the
                // loop, and DataTable then names it Column1, Column2, and so on.
                for (int n = 1; unique.Length > 0 && dt.Columns.Contains(unique); ++n)
                {
                    unique = name + n;
                }
                // Each column takes the reader's field type, so the values from GetValues fit it.
                dt.Columns.Add(unique, r.GetFieldType(i));
            }
            return dt;
        }

        public DataRow GetRowFromReader(DataTable dt, DbDataReader r)
        {
            object[] values = new object[r.FieldCount];
            r.GetValues(values);
            // The values come in field order, which is the order the columns were added; DBNull
            // values are stored as they are.
            return dt.Rows.Add(values);
        }
    }

    /// <summary>
    /// One transaction on one connection.
    /// </summary>
    public class SQLClientTransactionFactory : ISQLTransactionFactory
    {
        private SqlTransaction m_transaction;

        /// <summary>
        /// The transaction begins on the connection that SQLConnection has already opened.
        /// </summary>
        public void Init(SQLConnection conn) { m_transaction = conn.Connection.BeginTransaction(); }
        public void Commit() { m_transaction.Commit(); }
        public void Rollback() { m_transaction.Rollback(); }
        public SqlTransaction GetSQLTransaction() { return m_transaction; }
    }
}
