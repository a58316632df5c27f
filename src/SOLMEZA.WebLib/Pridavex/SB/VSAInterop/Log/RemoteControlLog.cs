/*
 * Records remote control and FTP activity as rows in rcLog, with LogType stored as its integer
 * code, e.g. KVNC as 205. Text entries take their time from the database's getDate() and a
 * duration of 0; timed entries take the caller's time and duration in milliseconds and leave the
 * description NULL. Overloads without an admin name use the logged-in admin's name.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Web;

using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.Log
{
	public class RemoteControlLog
	{
		/// <summary>
		/// Codes are grouped by hundreds: 1xx for FTP and 2xx for remote control clients, with
		/// Undefined as -1.
		/// </summary>
		public enum LogType
		{
			Undefined = -1,

			// FTP
			FTP = 101,

			// Remote Control Clients			
			WinVNC = 201,
			RAdmin = 202,
			TerminalServices = 203,
			PCAnyWhere = 204,
			KVNC = 205
		}

		private RemoteControlLog()
		{
		}

		public static void AddEntry( string agentGuid, string entry, LogType logType )
		{
			AddEntry( agentGuid, Admin.AdminInfo.GetLoggedInAdminInfo().Name, entry, logType );
		}

		public static void AddEntry( string agentGuid, string adminName, string entry, LogType logType )
		{
			AddEntryWithText( agentGuid, adminName, entry, logType );
		}

		public static void AddEntry( string agentGuid, DateTime eventTime, long durationInMilliseconds, LogType logType )
		{
			AddEntry( agentGuid, Admin.AdminInfo.GetLoggedInAdminInfo().Name, eventTime, durationInMilliseconds, logType );
		}

		public static void AddEntry( string agentGuid, string adminName, DateTime eventTime, long durationInMilliseconds, LogType logType )
		{
			AddEntryWithTime( agentGuid, adminName, eventTime, durationInMilliseconds, logType );
		}

		/// <summary>
		/// Protected, so only this class and derived classes call it directly; public callers go
		/// through AddEntry.
		/// </summary>
		protected static void AddEntryWithText( string agentGuid, string adminName, string entry, LogType logType )
		{
			// The timestamp comes from the database server's clock, not the web server's.
			string sql = @"INSERT INTO rcLog
							 (agentGuid, eventTime, duration, type, description, adminName)
							 VALUES
							 (@agentGuid, getDate(), 0, @type, @description, @adminName)";

			SqlCommand command = new SqlCommand( sql );
			command.Parameters.AddWithValue( "agentGuid", agentGuid );
			command.Parameters.AddWithValue( "adminName", adminName );
			command.Parameters.AddWithValue( "description", entry );
			command.Parameters.AddWithValue( "type", (int)logType );

			GenericClient.ExecuteNonQuery( command );
		}

		protected static void AddEntryWithTime( string agentGuid, string adminName, DateTime eventTime, long durationInMilliseconds, LogType logType )
		{
			string sql = @"INSERT INTO rcLog
							 (agentGuid, eventTime, duration, type, description, adminName)
							 VALUES
							 (@agentGuid, @eventTime, @duration, @type, NULL, @adminName)";

			SqlCommand command = new SqlCommand( sql );
			command.Parameters.AddWithValue( "agentGuid", agentGuid );
			command.Parameters.AddWithValue( "adminName", adminName );
			command.Parameters.AddWithValue( "eventTime", eventTime );
			command.Parameters.AddWithValue( "duration", durationInMilliseconds );
			command.Parameters.AddWithValue( "type", (int)logType );

			GenericClient.ExecuteNonQuery( command );
		}
	}
}
