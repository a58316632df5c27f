/*
 * Declares the ADO.NET operations a caller runs through one replaceable object: filling a
 * DataTable from an adapter, scalar, non-query and reader execution, and helpers that build a
 * schema table from a reader and turn the reader's current row into a DataRow of that table.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Valtania.DB.SQL
{
    public interface ISQLOperationFactory
    {
        void Fill                   ( SqlDataAdapter sqlAdapter, DataTable dt );
        object ExecuteScalar        ( SqlCommand sqlCommand );
        int ExecuteNonQuery         ( SqlCommand sqlCommand );
        
        DataTable ReturnDataTable   ( DataTable dt );

        DbDataReader ExecuteReader  ( SqlCommand command );
        DataTable GetMetaDataTable  ( DbDataReader r );
        DataRow GetRowFromReader    ( DataTable dt, DbDataReader r );
    }
}
