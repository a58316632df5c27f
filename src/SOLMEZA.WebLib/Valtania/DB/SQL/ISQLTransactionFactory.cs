/*
 * Declares a transaction wrapper that is initialised from an SQLConnection, then committed or
 * rolled back, and exposes its SqlTransaction.
 */
using System.Data.SqlClient;

namespace Valtania.DB.SQL
{
    public interface ISQLTransactionFactory
    {
        void Init               ( SQLConnection conn );
        void Commit             ( );
        void Rollback           ( );
        SqlTransaction GetSQLTransaction ( );
    }
}
