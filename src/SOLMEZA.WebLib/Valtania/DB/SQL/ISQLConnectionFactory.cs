/*
 * Declares how SqlConnection objects are opened and closed, and where their connection string
 * comes from.
 */
using System.Data.SqlClient;

namespace Valtania.DB.SQL
{
    public interface ISQLConnectionFactory
    {
        void Open ( SqlConnection conn ) ;
        void Close ( SqlConnection conn ) ;
        string GetConnectionString ( ) ;
    }
}
