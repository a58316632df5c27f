/*
 * Runs SQL text against one connection string that the whole process shares, held by a lazily
 * created singleton. Callers set up ConnStringBuilder through Instance first. After that,
 * GetSqlValue, ExecuteSqlFile and ExecuteSql each open a new connection, run one text command and
 * dispose the connection. Because the builder is static, a change made by one caller, or a Clear,
 * affects every later call from anyone.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.IO;
using System.Data;

namespace KInstallNet.Common
{
    public sealed class SqlMethods
    {
        private static SqlMethods instance = null;
        private static readonly object padlock = new object();

        /// <summary>
        /// This stays null until Instance is first read, so ConnStringBuilder returns null if it is
        /// reached any other way before that.
        /// </summary>
        private static SqlConnectionStringBuilder connStringBuilder = null;

        private SqlMethods() { }

        public static SqlMethods Instance
        {
            get
            {
                // The lock makes the first creation happen only once across threads. The builder
                // is only reset at that moment, not on later reads.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new SqlMethods();
                        connStringBuilder = new SqlConnectionStringBuilder();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Replaces the builder with an empty one. After this, GetSqlValue and ExecuteSqlFile throw
        /// ArgumentException until a connection string is set again.
        /// </summary>
        public void Clear()
        {
            connStringBuilder = new SqlConnectionStringBuilder();
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, or null when the query returns
        /// no rows.
        /// </summary>
        public object GetSqlValue( string sqlGetScalar ) 
        {
            object retObject = null;

            if( string.IsNullOrEmpty( connStringBuilder.ConnectionString ) )
                throw new ArgumentException( "Connection String is empty.  Use SetConnectionString() to create the connection string." );
            
            using(SqlConnection conn = new SqlConnection(connStringBuilder.ConnectionString) ) {
                conn.Open();

                SqlCommand cmd = new SqlCommand( sqlGetScalar, conn );

                cmd.CommandType = System.Data.CommandType.Text;

                retObject = cmd.ExecuteScalar();

                conn.Close();
            }

            return retObject;
        }

        /// <summary>
        /// Reads the whole file and sends it to the server as a single command, so the script must
        /// be valid as a single batch.
        /// </summary>
        public void ExecuteSqlFile( string sqlFileName ) {
            if( string.IsNullOrEmpty( connStringBuilder.ConnectionString ) )
                throw new ArgumentException( "Connection String is empty.  Use SetConnectionString() to create the connection string." );

            // Open the file to read from.
            if( !File.Exists( sqlFileName ) )
                throw new ArgumentException( "File not found: " + sqlFileName, "sqlFileName" );

            string sql;
            using( StreamReader sr = File.OpenText( sqlFileName ) ) {
                sql = sr.ReadToEnd();
                sr.Close();
            }

            ExecuteSql( sql );
        }

        /// <summary>
        /// Unlike the other two methods, this one does not check for an empty connection string
        /// first. An empty one surfaces as an exception when the connection opens.
        /// </summary>
        public void ExecuteSql( string sql ) {
            using( SqlConnection conn = new SqlConnection( connStringBuilder.ConnectionString ) ) {
                conn.Open();

                SqlCommand cmd = new SqlCommand( sql, conn );

                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// The getter hands out the shared builder itself, so editing its properties changes the
        /// connection used by every later call.
        /// </summary>
        public SqlConnectionStringBuilder ConnStringBuilder
        {
            get { return connStringBuilder; }
            set { connStringBuilder = value; }
        }
    }
}
