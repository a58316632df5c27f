// Stands in for Hermes' ADODataManager: parameters gathered by AddParameter, then one statement on the VSA database.
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Hermes
{
    public class ADODataManager
    {
        public static string ConnectionString = ConfigurationManager.AppSettings["vsaConnectionString"];

        private readonly List<SqlParameter> m_params = new List<SqlParameter>();

        public void AddParameter(string name, SqlDbType type, ParameterDirection direction, int size, object value)
        {
            m_params.Add(new SqlParameter("@" + name, type, size) { Direction = direction, Value = value });
        }

        public int ExecuteNonQuery(string sql, CommandType type)
        {
            try
            {
                using (var con = new SqlConnection(ConnectionString))
                using (var cmd = new SqlCommand(sql, con) { CommandType = type })
                {
                    cmd.Parameters.AddRange(m_params.ToArray());
                    con.Open();
                    return cmd.ExecuteNonQuery();
                }
            }
            finally { m_params.Clear(); }
        }
    }
}
