using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;

using Pridavex.Utility.ConnectionString;
namespace Pridavex.SB.VSAInterop.DB
{
	/// <summary>
	/// Static SQL helpers over ConnectionFactory.ConnectionString. Every call opens its own
	/// connection and closes it before returning, so no connection is shared between calls.
	/// </summary>
	public class GenericClient
	{
		/// <summary>
		/// A command provider takes a database connection and returns a database command
		/// </summary>
		public delegate SqlCommand CommandProvider(SqlConnection conn);
		/// <summary>
		/// A command user takes a database command and uses it
		/// </summary>
		public delegate void CommandUser(SqlCommand cmd);
		/// <summary>
		/// A connection user takes a connection and does something with it
		/// </summary>
		public delegate void ConnectionUser(SqlConnection conn);
		/// <summary>
		/// A reader user takes the result of a command and does somehting with it
		/// </summary>
		public delegate void ReaderUser(SqlDataReader reader);
		/// <summary>
		/// A database adapter user takes a SqlDataAdapter and does something with it
		/// </summary>
		public delegate void AdapterUser(SqlDataAdapter dataAdapter);
		
		/// <summary>
		/// Uses a 30-second command timeout.
		/// </summary>
		public static DataTable ExecuteDataTable(SqlCommand sqlCmd) {
			return ExecuteDataTable(sqlCmd, 30);
		}
		
		/// <summary>
		/// Rebinds sqlCmd to a new connection and its own transaction, so any connection or
		/// transaction the caller set on it is replaced.
		/// </summary>
		public static DataTable ExecuteDataTable(SqlCommand sqlCmd, int commandTimeout) {
			// Only this method checks the connection string first; the other helpers go straight
			// to opening the connection.
			if (string.IsNullOrEmpty(Pridavex.Utility.ConnectionString.ConnectionFactory.ConnectionString))
				throw new ArgumentNullException("ConnectionString is empty in ExecuteDataTable");
			
					using (SqlConnection conn = new SqlConnection(ConnectionFactory.ConnectionString)) 
					{
						conn.Open();
						sqlCmd.Connection = conn;
						sqlCmd.CommandTimeout = commandTimeout;
						SqlTransaction tx = conn.BeginTransaction();
						// Needed because once the connection has a local transaction, SqlClient
						// refuses to run a command whose Transaction is not set to it.
						sqlCmd.Transaction = tx;
						DataTable dt = new DataTable();
						try 
						{
							SqlDataAdapter da = new SqlDataAdapter(sqlCmd);
							da.Fill(dt);
							// Commit only after Fill has read every row.
							tx.Commit();
							
							// Parameters are cleared only on success, so the same SqlCommand can
							// be reused with new values. After a failure they stay attached.
							if (sqlCmd.Parameters != null)
								sqlCmd.Parameters.Clear();

							return dt;
						} 
						catch (Exception e) 
						{
							// Rolls back whatever the batch did before wrapping the error.
							tx.Rollback();
							throw new DBException(e.ToString() + Environment.NewLine + "sql: [" + sqlCmd.CommandText + "]", e);
						} 
						finally 
						{
							// Runs after the commit or rollback, both of which need the connection
							// still open.
							conn.Close();
						}
					}
		}

		public static DataTable ExecutePagedDataTable(string selectColumns, string fromAndWhereText, int pageLimit, int pageOffset, string sortColumn, string sortDirection)
		{
			return ExecutePagedDataTable(selectColumns, fromAndWhereText, pageLimit, pageOffset, sortColumn, sortDirection, null);
		}

		/// <summary>
		/// fromAndWhereText must begin with FROM, and selectColumns with SELECT, because both are
		/// pasted into the batch as they stand. sortColumn is also used in the outer ORDER BY, so
		/// it must name a column that selectColumns returns. RowNum is zero-based: pageOffset 20
		/// with pageLimit 10 returns RowNum 20 to 29, and pageLimit 0 returns nothing. Every row
		/// repeats recCount, the total before paging, so a page past the end has no row to carry
		/// it.
		/// </summary>
		public static DataTable ExecutePagedDataTable(string selectColumns, string fromAndWhereText, int pageLimit, int pageOffset, string sortColumn, string sortDirection, Dictionary<string,object> parameters)
		{
			string sql = 	"DECLARE @recCount int" + Environment.NewLine +
				"SELECT @recCount = (SELECT COUNT(*) " + fromAndWhereText + ")" + Environment.NewLine + 
				"SELECT @recCount AS recCount, *" + Environment.NewLine + 
				"FROM (" + selectColumns + "," + Environment.NewLine +
				"      ROW_NUMBER() OVER(ORDER BY " + sortColumn + " " + sortDirection + ") -1 as RowNum" + Environment.NewLine +
				"      " + fromAndWhereText + Environment.NewLine + 
				"     ) as dataTable" + Environment.NewLine + 
				"WHERE RowNum BETWEEN " + pageOffset + Environment.NewLine + " AND " + Convert.ToString(pageOffset + pageLimit - 1) + Environment.NewLine +
				"ORDER BY " + sortColumn + " " + sortDirection;

			SqlCommand command = new SqlCommand(sql);
			AddParameters(command,parameters); //add the parameters from the dictionary to the db command
			return ExecuteDataTable(command);
		}

		/// <summary>
		/// Returns only the first row of each page. selectColumns must yield a pageName column, and
		/// ISNULL falls back to the sort value when that column is NULL. rowNumber is 1-based: with
		/// pageSize 10, rows 1, 11 and 21 are kept and get pageNumber 1, 2 and 3 (11 / 10 + 1 = 2
		/// in integer division).
		/// </summary>
		public static DataTable ExecutePageInfoDataTable(string selectColumns, string fromAndWhereText, int pageLimit, int pageOffset, string sortColumn, string sortDirection, Dictionary<string,object> parameters)
		{
			string sql = 
				"SELECT \r\n" + 
				"                    ISNULL(pageName, " + sortColumn + ") AS pageName,\r\n" + 
				"                    " + sortColumn + ",\r\n" +
				"                    rowNumber,\r\n" +
				"                    (rowNumber / @pageSize) + 1 AS pageNumber FROM (\r\n" + 
				"\t                " + selectColumns + ", \r\n" +
				"\t\t                ROW_NUMBER() OVER (ORDER BY " + sortColumn + " " + sortDirection + ") AS rowNumber\r\n" +
				"\t\t                " + fromAndWhereText + "\r\n" +
				"\t                ) AS dataTable\r\n" + 
				"\t                WHERE rowNumber = 1 OR (rowNumber % @pageSize) = 1\r\n" + 
				"\t                ORDER BY " + sortColumn + " " + sortDirection;

			// parameters must not be null. It is written to here, so the caller's dictionary gains
			// a "pageSize" entry.
			parameters["pageSize"] = pageLimit;
			SqlCommand command = new SqlCommand(sql);
			AddParameters(command, parameters); //add the parameters from the dictionary to the db command
			return ExecuteDataTable(command);
		}

		/// <summary>
		/// Adds the parameters that are passed in a dictionary into a SqlCommand.
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="parameters"></param>
		public static void AddParameters(SqlCommand cmd, Dictionary<string,object> parameters)
		{
			if(null == parameters)
			{
				return;
			}
			foreach(KeyValuePair<string,object> kvp in parameters) 
			{
				// Keys become the parameter names as given. A null value is not sent as SQL NULL;
				// pass DBNull.Value for that.
				cmd.Parameters.Add(new SqlParameter(kvp.Key, kvp.Value));
			}
		}

		public static int ExecuteNonQuery(string sql)
		{
			return ExecuteNonQuery(sql, null);
		}

		public static int ExecuteNonQuery(string sql, Dictionary<string, object> parameters)
		{
			SqlCommand command = new SqlCommand(sql);
			AddParameters(command, parameters);
			return ExecuteNonQuery(command);
		}
		
		public static int ExecuteNonQuery(SqlCommand sqlCmd)
		{
			return ExecuteNonQuery(sqlCmd, 30);
		}
		
		/// <summary>
		/// Uses the same transaction and cleanup rules as ExecuteDataTable. Returns the count
		/// SqlClient reports, which is -1 for statements that are not inserts, updates or deletes.
		/// </summary>
		public static int ExecuteNonQuery(SqlCommand sqlCmd, int commandTimeout)
		{
					using (SqlConnection conn = new SqlConnection(ConnectionFactory.ConnectionString)) 
					{
						conn.Open();
						sqlCmd.Connection = conn;
						sqlCmd.CommandTimeout = commandTimeout;
						SqlTransaction tx = conn.BeginTransaction();
						sqlCmd.Transaction = tx;
						int cnt = -1;
						try 
						{
							cnt = sqlCmd.ExecuteNonQuery();
							tx.Commit();
							
							if (sqlCmd.Parameters != null)
								sqlCmd.Parameters.Clear();

							return cnt;
						} 
						catch (Exception e) 
						{
							tx.Rollback();
							throw new DBException(e.ToString() + Environment.NewLine + "sql: [" + sqlCmd.CommandText + "]", e);
						} 
						finally 
						{
							conn.Close();
						}
					}
		}
		
		public static object ExecuteScalar(SqlCommand sqlCmd)
		{
			return ExecuteScalar(sqlCmd, 30);
		}
		
		/// <summary>
		/// Returns the first column of the first row: null when there are no rows, DBNull.Value
		/// when that cell is NULL.
		/// </summary>
		public static object ExecuteScalar(SqlCommand sqlCmd, int commandTimeout)
		{
					using (SqlConnection conn = new SqlConnection(ConnectionFactory.ConnectionString)) {
						conn.Open();
						sqlCmd.Connection = conn;
						sqlCmd.CommandTimeout = commandTimeout;
						SqlTransaction tx = conn.BeginTransaction();
						sqlCmd.Transaction = tx;
						object val = null;
						try {
							val = sqlCmd.ExecuteScalar();
							tx.Commit();
							
							if (sqlCmd.Parameters != null)
								sqlCmd.Parameters.Clear();

							return val;
						} catch (Exception e) {
							tx.Rollback();
							throw new DBException(e.ToString() + Environment.NewLine + "sql: [" + sqlCmd.CommandText + "]", e);
						} finally {
							conn.Close();
						}
					}
		}

		public static object ExecuteScalar(string sql, Dictionary<string, object> p)
		{
			SqlCommand command = new SqlCommand(sql);
			AddParameters(command, p);
			return ExecuteScalar(command);
		}

		/// <summary>
		/// Maps only the first row and ignores any extra rows. Returns null when there are no rows.
		/// </summary>
		public static object ExecuteSingleObjectSerialization(SqlCommand sqlCommand, Type typeToSerialize)
		{
			DataTable table = ExecuteDataTable(sqlCommand);
			
			if(table.Rows.Count == 0)
			{
				return null;
			}

			return SerializeObjectFromRow(table.Rows[0], typeToSerialize);
		}

		/// <summary>
		/// Returns one object per row, and an empty array, never null, when there are no rows.
		/// </summary>
		public static object[] ExecuteMultipleObjectsSerialization(SqlCommand sqlCommand, Type typeToSerialize)
		{
			DataTable table = ExecuteDataTable(sqlCommand);
			
			if(table.Rows.Count == 0)
			{
				return new object[0];
			}

			ArrayList objectList = new ArrayList();
			foreach(DataRow row in table.Rows)
			{
				objectList.Add(SerializeObjectFromRow(row,typeToSerialize));
			}

			return objectList.ToArray();
		}
		
		/// <summary>
		/// typeToSerialize needs a public parameterless constructor. Each column fills the public
		/// field with exactly its name (case-sensitive), else a public method named set_ plus that
		/// name. Columns matching neither are skipped. Values are set with no conversion, so each
		/// member's type must accept the column's CLR type.
		/// </summary>
		protected static object SerializeObjectFromRow(DataRow row, Type typeToSerialize)
		{
			object serializedObject = Activator.CreateInstance(typeToSerialize);
			FieldInfo[] fields = typeToSerialize.GetFields(BindingFlags.SetField | BindingFlags.Instance | BindingFlags.Public);
			// The "set_" name test below is what picks out property setters from these methods.
			MethodInfo[] properties = typeToSerialize.GetMethods(BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.Public);

			foreach(DataColumn col in row.Table.Columns)
			{
				bool matched = false;
				
				foreach(FieldInfo field in fields)
				{
					if(field.Name == col.ColumnName)
					{
						field.SetValue(serializedObject, row.IsNull(col) ? null : row[col]);
						matched = true;
						break;
					}
				}
				
				if(!matched)
				{
					foreach(MethodInfo property in properties)
					{
						if(property.Name == "set_" + col.ColumnName)
						{
							property.Invoke(serializedObject, new object[] {row.IsNull(col) ? null : row[col]});
							break;
						}
					}
				}
			}

			return serializedObject;
		}

		/// <summary>
		/// This method returns a single row from a SqlCommand in a Hashtable.  
		/// Each column becomes a key in the hashtable and each value is the value of the row.
		/// If the value is DBNull, the hashtable will have a null value.
		/// </summary>
		/// <param name="sqlCommand"></param>
		/// <param name="columnsToIgnore"></param>
		/// <returns></returns>
		public static Hashtable ExecuteSingleRowHashtable(SqlCommand sqlCommand, List<string> columnsToIgnore)
		{
			// Returns null when there are no rows, unlike the list form, which returns an empty
			// list.
			DataTable table = ExecuteDataTable(sqlCommand);
			
			if(table.Rows.Count == 0)
			{
				return null;
			}

			return BuildHashtableFromRow(table.Rows[0], columnsToIgnore);
		}

		/// <summary>
		/// This method returns the entire result set of a SqlCommand as a List of a Hashtables.  
		/// Each column of each row becomes a key in the hashtable and each value is the value for that column for that row
		/// If the value is DBNull, the hashtable will have a null value.
		/// </summary>
		/// <param name="sqlCommand"></param>
		/// <param name="columnsToIgnore"></param>
		/// <returns></returns>
		public static List<Hashtable> ExecuteMultipleRowsListOfHashtables(SqlCommand sqlCommand, List<string> columnsToIgnore)
		{
			DataTable table = ExecuteDataTable(sqlCommand);
			
			if(table.Rows.Count == 0)
			{
				return new List<Hashtable>();
			}

			List<Hashtable> objectList = new List<Hashtable>();
			foreach(DataRow row in table.Rows)
			{
				objectList.Add(BuildHashtableFromRow(row, columnsToIgnore));
			}

			return objectList;
		}
		
		/// <summary>
		/// columnsToIgnore must not be null, since it is checked for every column. The match is
		/// case-sensitive.
		/// </summary>
		protected static Hashtable BuildHashtableFromRow(DataRow row, List<string> columnsToIgnore)
		{
			Hashtable data = new Hashtable();

			foreach(DataColumn col in row.Table.Columns)
			{
				if(columnsToIgnore.Contains(col.ColumnName))
				{
					continue;
				}

				object obj = row[col];
				if(obj is System.DBNull)
				{
					data[col.ColumnName] = null;
				}
				else
				{
					data[col.ColumnName] = obj;
				}
			}

			return data;
		}

		/// <summary>
		/// This method returns a single row from a SqlCommand in an ArrayList.  
		/// Each value in the ArrayList is the value of the row.
		/// If the value is DBNull, the ArrayList will have a null value.
		/// </summary>
		/// <param name="sqlCommand"></param>
		/// <param name="columnsToIgnore"></param>
		/// <returns></returns>
		public static ArrayList ExecuteSingleRowArrayList(SqlCommand sqlCommand, List<string> columnsToIgnore)
		{
			DataTable table = ExecuteDataTable(sqlCommand);
			
			if(table.Rows.Count == 0)
			{
				return null;
			}

			return BuildArrayListFromRow(table.Rows[0], columnsToIgnore);
		}

		/// <summary>
		/// This method returns the entire result set of a SqlCommand as a List of a ArrayLists.  
		/// Each column of each row becomes a member in the ArrayList and the value of that member is value for that column for that row
		/// If the value is DBNull, the ArrayList will have a null value.
		/// </summary>
		/// <param name="sqlCommand"></param>
		/// <param name="columnsToIgnore"></param>
		/// <returns></returns>
		public static List<ArrayList> ExecuteMultipleRowsListOfArrayLists(SqlCommand sqlCommand, List<string> columnsToIgnore)
		{
			DataTable table = ExecuteDataTable(sqlCommand);
			
			if(table.Rows.Count == 0)
			{
				return new List<ArrayList>();
			}

			List<ArrayList> objectList = new List<ArrayList>();
			foreach(DataRow row in table.Rows)
			{
				objectList.Add(BuildArrayListFromRow(row, columnsToIgnore));
			}

			return objectList;
		}
		
		/// <summary>
		/// Values follow the result's column order with ignored columns removed, so positions shift
		/// whenever a column is ignored.
		/// </summary>
		protected static ArrayList BuildArrayListFromRow(DataRow row, List<string> columnsToIgnore)
		{
			ArrayList data = new ArrayList();

			foreach(DataColumn col in row.Table.Columns)
			{
				if(columnsToIgnore.Contains(col.ColumnName))
				{
					continue;
				}

				object obj = row[col];
				if(obj is System.DBNull)
				{
					data.Add(null);
				}
				else
				{
					data.Add(obj);
				}
			}

			return data;
		}

		/// <summary>
		/// DO NOT USE THIS METHOD!  IT IS THE OLD WAY.  
		/// PLEASE USE SQL PARAMETERS.  IF YOU HAVE QUESTIONS READ THIS ARTICLE:
		/// http://msdn.microsoft.com/msdnmag/issues/03/11/SQLServerNetQuestions/
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		[Obsolete("Do not Escape calls; Use SQL Parameters. Do a search for 'new SqlParameter' if you need more info")]
		public static string Escape(string sql)
		{
			// Null or empty input gives the unquoted word null. Other input is quoted with inner
			// quotes doubled: it's becomes 'it''s'.
			if(string.IsNullOrEmpty(sql))
			{
				return "null";
			}

			return "'" + sql.Replace("'", "''") + "'";
		}

		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="command"></param>
		/// <returns></returns>
		public static CommandProvider CommandProviderFromString(string command)
		{
			// The command is created on the connection ExecuteSql hands in, so both are closed
			// when ExecuteSql returns.
			return delegate(SqlConnection conn) 
			{
				return new SqlCommand(command, conn);
			};		
		}

		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="connUser"></param>
		public static void ExecuteSql(ConnectionUser connUser)
		{
			// No transaction is started, and exceptions from connUser pass through unwrapped. The
			// connection is only open while connUser runs.
			using(SqlConnection conn = new SqlConnection(ConnectionFactory.ConnectionString))
			{
				conn.Open();

				connUser(conn);
			}
		}
		
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="cmdProvider"></param>
		/// <param name="cmdUser"></param>
		public static void ExecuteSql(CommandProvider cmdProvider, CommandUser cmdUser)
		{
			ExecuteSql(delegate(SqlConnection conn) 
				{
					// The command is disposed when cmdUser returns, so nothing obtained from it
					// may be kept.
					using(SqlCommand command = cmdProvider(conn))
					{
						cmdUser(command);
					}
				});
		}
		
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="cmdProvider"></param>
		/// <param name="readerUser"></param>
		public static void ExecuteSql(CommandProvider cmdProvider, ReaderUser readerUser)
		{
			// The cast selects the SqlParameter[] overload; a bare null would match the Dictionary
			// overload as well.
			ExecuteSql(cmdProvider, (SqlParameter[])null, readerUser);
		}

		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="cmdProvider"></param>
		/// <param name="parameters"></param>
		/// <param name="readerUser"></param>
		public static void ExecuteSql(CommandProvider cmdProvider, Dictionary<string, object> parameters, ReaderUser readerUser)
		{
			ExecuteSql(cmdProvider, delegate(SqlCommand cmd) 
				{
					AddParameters(cmd, parameters);
					// The reader is only valid inside readerUser. With a null readerUser the
					// statement still runs, which is how the overloads without a reader execute
					// plain commands.
					using(SqlDataReader reader = cmd.ExecuteReader())
					{
						if (readerUser != null)
							readerUser(reader);

						if (cmd.Parameters != null)
							cmd.Parameters.Clear();
					}
				});
		}
		
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="cmdProvider"></param>
		/// <param name="parameters"></param>
		/// <param name="readerUser"></param>
		public static void ExecuteSql(CommandProvider cmdProvider, SqlParameter[] parameters, ReaderUser readerUser)
		{
			ExecuteSql(cmdProvider, delegate(SqlCommand cmd) 
				{
					if (parameters != null && parameters.Length > 0)
						cmd.Parameters.AddRange(parameters);
					using(SqlDataReader reader = cmd.ExecuteReader())
					{
						if (readerUser != null)
							readerUser(reader);

						if (cmd.Parameters != null)
							cmd.Parameters.Clear();
					}
				});
		}
		
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="cmdProvider"></param>
		/// <param name="adapterUser"></param>
		public static void ExecuteSql(CommandProvider cmdProvider, AdapterUser adapterUser)
		{
			ExecuteSql(cmdProvider, null, adapterUser);
		}
		
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="cmdProvider"></param>
		/// <param name="parameters"></param>
		/// <param name="adapterUser"></param>
		public static void ExecuteSql(CommandProvider cmdProvider, Dictionary<string, object> parameters, AdapterUser adapterUser)
		{
			ExecuteSql(cmdProvider, delegate(SqlCommand cmd) 
				{
					AddParameters(cmd, parameters);
					// adapterUser must not be null here, and must do its filling before it
					// returns, while the connection is still open.
					using(SqlDataAdapter adapter = new SqlDataAdapter(cmd))
					{
						adapterUser(adapter);

						if (cmd.Parameters != null)
							cmd.Parameters.Clear();
					}
				});
		}
		
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="command"></param>
		/// <param name="adapterUser"></param>
		public static void ExecuteSql(string command, AdapterUser adapterUser)
		{
			ExecuteSql(CommandProviderFromString(command), 
				adapterUser);
		}

		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="cmdProvider"></param>
		public static void ExecuteSql(CommandProvider cmdProvider)
		{
			ExecuteSql(cmdProvider, (ReaderUser)null);
		}
		
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="command"></param>
		public static void ExecuteSql(string command)
		{
			// An empty dictionary rather than null, so the call binds to the Dictionary overload
			// and not to the delegate ones.
			ExecuteSql(command, new Dictionary<string, object>());
		}
		
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="command"></param>
		/// <param name="parameters"></param>
		public static void ExecuteSql(string command, Dictionary<string, object> parameters)
		{
			ExecuteSql(command, parameters, (ReaderUser)null);
		}
		
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="command"></param>
		/// <param name="readerUser"></param>
		public static void ExecuteSql(string command, ReaderUser readerUser)
		{
			ExecuteSql(command, new Dictionary<string, object>(), readerUser);
		}
	
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="command"></param>
		/// <param name="parameters"></param>
		/// <param name="readerUser"></param>
		public static void ExecuteSql(string command, Dictionary<string, object> parameters, ReaderUser readerUser)
		{
			ExecuteSql(CommandProviderFromString(command), 
				parameters,
				readerUser);
		}
		
		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="command"></param>
		/// <param name="parameters"></param>
		/// <param name="readerUser"></param>
		public static void ExecuteSql(string command, SqlParameter[] parameters, ReaderUser readerUser)
		{
			ExecuteSql(CommandProviderFromString(command), 
				parameters,
				readerUser);
		}

		/// <summary>
		/// This method uses the killer delegates of C# 2.0 to make safer calls to the db
		/// </summary>
		/// <param name="command"></param>
		/// <param name="predicateParams"></param>
		/// <returns></returns>
		public static bool ExecuteBit(string command, Dictionary<string, object> predicateParams)
		{
			// Reads only the first column of the first row. Nonzero numbers and bit 1 give true,
			// while a NULL value throws. No rows throws a plain Exception rather than a
			// DBException.
			bool retval = false;
			ExecuteSql(command, 
				predicateParams, 
				delegate(SqlDataReader r) 
				{
					if (r.Read())
					{
						retval = Convert.ToBoolean(r[0]);
					}
					else
					{
						throw new Exception("Got no rows back from query");
					}
				});
			return retval;
		}
	}
}
