using System;
using System.Data.SqlClient;

namespace Valtania.DB.SQL
{
    /// <summary>
    /// An open connection taken from a connection factory and given back to it on Dispose.
    /// </summary>
    public class SQLConnection : IDisposable
    {
        private ISQLConnectionFactory m_factory;

        /// <summary>
        /// The connection is already open when the constructor returns. Dispose closes it through
        /// the same factory that opened it.
        /// </summary>
        public SQLConnection(ISQLConnectionFactory factory)
        {
            m_factory = factory;
            Connection = new SqlConnection(factory.GetConnectionString());
            m_factory.Open(Connection);
        }

        public SqlConnection Connection { get; private set; }

        public void Dispose()
        {
            m_factory.Close(Connection);
            Connection.Dispose();
        }
    }
}
