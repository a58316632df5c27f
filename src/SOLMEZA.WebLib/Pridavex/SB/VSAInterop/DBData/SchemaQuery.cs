using System;
using Valtania.DB.SQL;

namespace Pridavex.SB.VSAInterop.DBData
{
    public static class SchemaQuery
    {
        /// <summary>
        /// Queries the database for existence of a table
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <returns>
        ///   <c>true</c> if table exists; otherwise, <c>false</c>.
        /// </returns>
        public static bool DoesTableExist(string tableName)
        {
            // object_id yields NULL for an unknown name, so the count is 0. The IsUserTable check
            // keeps views or procedures of that name from counting.
            return SQLClientExecute.ScalarOperation<Int32>(@"
					SELECT
						COUNT(*)
					FROM
						sysobjects
					WHERE
						id = object_id(@tableName)
							AND
						OBJECTPROPERTY(id, 'IsUserTable') = 1
				", new SQLParams()
				{
					{ "tableName", tableName }
				}) > 0;
        }
    }
   
}
