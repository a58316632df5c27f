/*
 * Writes audit rows through static helpers: AdminLog into adminLog, ConfigLog into configLog and
 * AdminHistory into adminHistory. The short overloads fill in the logged-in admin's name and
 * DateTime.Now, then delegate to the fullest overload, which runs one parameterized INSERT.
 * ConfigLog can also read agent GUIDs from a filtered agent table and write one or more configLog
 * rows per agent. The private constructors leave the classes usable only through their static
 * members.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Web;

namespace Pridavex.SB.VSAInterop.Log
{
	public class AdminLog
	{
		private AdminLog()
		{
		}

		public static void AddEntry( string entry )
		{
			AddEntry( Admin.AdminInfo.GetLoggedInAdminInfo().Name, entry );
		}

		public static void AddEntry( string adminName, string entry )
		{
			AddEntry( adminName, entry, DateTime.Now );
		}

		public static void AddEntry( string adminName, string entry, DateTime eventTime )
		{
			string sql = @"INSERT INTO adminLog
							 (adminName, eventTime, description)
							 VALUES
							 (@adminName, @eventTime, @entry)";

			SqlCommand command = new SqlCommand( sql );
			command.Parameters.AddWithValue( "adminName", adminName );
			command.Parameters.AddWithValue( "entry", entry );
			command.Parameters.AddWithValue( "eventTime", eventTime );

			DB.GenericClient.ExecuteNonQuery( command );
		}
	}

	public class ConfigLog
	{
		private ConfigLog()
		{ }

		/// <summary>
		/// Takes an agent GUID and returns the text to log for that agent.
		/// </summary>
		public delegate string CustomEntryCallback( string agentGuid );

		/// <summary>
		/// Used for writing log entries to Agents listed in a Filtered Agents table
		/// </summary>
		public static void AddEntriesFromFilteredTable( string entry )
		{
			// Defaults to the machChecks table and limits rows to those of the current session
			// admin.
			AddEntriesFromFilteredTable( entry, DateTime.Now, c_defaultFilteredTableName, true );
		}

		/// <summary>
		/// Used for writing log entries to Agents listed in a Filtered Agents table
		/// </summary>
		public static void AddEntriesFromFilteredTable( string entry, DateTime dateTime )
		{
			AddEntriesFromFilteredTable( entry, dateTime, c_defaultFilteredTableName, true );
		}

		public static void AddEntriesFromFilteredTable( string entry, DateTime dateTime, string filteredTable )
		{
			// Unlike the two shorter overloads, this one reads every row of the given table, with
			// no session-admin filter.
			AddEntriesFromFilteredTable( entry, dateTime, filteredTable, false );
		}

		/// <summary>
		/// Used for writing log entries to Agents listed in a Filtered Agents table
		/// </summary>
		public static void AddEntriesFromFilteredTable( string entry, DateTime dateTime, string filteredTable, bool needSessionAdmin, params CustomEntryCallback[] callback )
		{
			// The table name goes into the SQL text itself rather than a parameter, so it must
			// match s_tableNamePattern; a null or empty name skips this check.
			if( !String.IsNullOrEmpty( filteredTable ) && !s_tableNamePattern.IsMatch( filteredTable ) )
			{
				throw new ArgumentException( "Invalid table name.", "filteredTable" );
			}

			string sql = string.Format( @"
				SELECT agentGuid from {0} 
				 {1}",
				 filteredTable,
				 ( needSessionAdmin ? "WHERE sessionAdminId = @adminId" : "" ) );//Support no-session callers

			// The admin id parameter is built only when the WHERE clause refers to it; otherwise
			// no parameters are passed.
			Valtania.DB.SQL.SQLParams sqlParams = needSessionAdmin ? new Valtania.DB.SQL.SQLParams { { "adminId", Admin.AdminInfo.GetLoggedInAdminInfo( Admin.VSASession.GetSessionId() ).ID } } : null;
			//Execute the SQL and pass the agent GUID to the non-query...
			Valtania.DB.SQL.SQLClientExecute.ReaderOperation( sql, sqlParams, delegate( DataRow row )
			{
				string agentGuid = Convert.ToString( row[ "agentGuid" ] );

				// With callbacks, entry is ignored and each callback adds its own row, so two
				// callbacks give two rows per agent, all with the same dateTime.
				if( callback.Length > 0 )
				{
					foreach( CustomEntryCallback cec in callback )
					{
						ConfigLog.AddEntry( agentGuid, cec( agentGuid ), dateTime );
					}
				}
				else //Use string passed to this method
				{
					ConfigLog.AddEntry( agentGuid, entry, dateTime );
				}
			} );
		}

		/// <summary>
		/// Allows letters, digits, underscore, #, @, dots and square brackets, so names such as
		/// "#tmp" or "[dbo].[machChecks]" pass while spaces, quotes and semicolons do not.
		/// </summary>
		private static readonly Regex s_tableNamePattern = new Regex( @"^[A-Za-z0-9_#@\.\[\]]+$" );

		private static readonly int s_maxEntryLength = 1000;

		private static string c_defaultFilteredTableName = "machChecks";

		public static void AddEntry( string agentGuid, string entry )
		{
			AddEntry( agentGuid, entry, DateTime.Now );
		}

		public static void AddEntry( string agentGuid, string entry, DateTime eventTime )
		{
			// Entries over 1000 characters are cut, e.g. a 1200-character entry keeps its first
			// 1000; the other logs here do not truncate.
			if( entry.Length > s_maxEntryLength )
			{
				entry = entry.Substring( 0, s_maxEntryLength );
			}

			string sql = @"INSERT INTO configLog
							 (agentGuid, eventTime, description) 
							 VALUES 
							 (@agentGuid, @eventTime, @entry)";

			// Runs through the SQLClientExecute helper, whereas AdminLog and AdminHistory send a
			// SqlCommand through DB.GenericClient.
			Valtania.DB.SQL.SQLClientExecute.NonQueryOperation( sql, new Valtania.DB.SQL.SQLParams { { "agentGuid", agentGuid }, { "entry", entry }, { "eventTime", eventTime } } );
		}
	}

	public class AdminHistory
	{
		private AdminHistory()
		{
		}

		public static void AddEntry( string tabName, string functionName, long functionId )
		{
			AddEntry( Admin.AdminInfo.GetLoggedInAdminInfo().Name, tabName, functionName, functionId );
		}

		public static void AddEntry( string adminName, string tabName, string functionName, long functionId )
		{
			AddEntry( adminName, tabName, functionName, functionId, DateTime.Now );
		}

		public static void AddEntry( string adminName, string tabName, string functionName, long functionId, DateTime eventTime )
		{
			string sql = @"INSERT INTO adminHistory
							 (adminName, eventTime, tabName, functionName, funcListId)
							 VALUES
							 (@adminName, @eventTime, @tabName, @functionName, @funcListId)";

			SqlCommand command = new SqlCommand( sql );
			command.Parameters.AddWithValue( "adminName", adminName );
			command.Parameters.AddWithValue( "eventTime", eventTime );
			command.Parameters.AddWithValue( "tabName", tabName );
			command.Parameters.AddWithValue( "functionName", functionName );
			// The functionId argument is stored in the funcListId column.
			command.Parameters.AddWithValue( "funcListId", functionId );

			DB.GenericClient.ExecuteNonQuery( command );
		}
	}
}
