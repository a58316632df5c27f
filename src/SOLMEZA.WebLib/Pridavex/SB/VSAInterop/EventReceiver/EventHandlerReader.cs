/*
 * Reads the handlers registered for an event type from the applicationEventHandlers table. The
 * abstract reader lets other sources supply the same rows. The database reader opens a connection,
 * fills a DataTable with a parameterized query and turns each result row into an EventHandlerRow
 * holding the handler name, class and assembly path.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Pridavex.Utility.ConnectionString;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// This class is used to read the handler information that is stored in the sql database.  
	/// </summary>
	public abstract class EventHandlerReader
	{
		/// <summary>
		/// Implementations return the rows for one event type. EventHandlerTable wraps anything
		/// they throw in a GetEventHandlersException.
		/// </summary>
		public abstract List<EventHandlerRow> ReadEventHandlerRows(Guid eventType);
	}

	/// <summary>
	/// This class reads the handler information stored in the database.  
	/// </summary>
	public class EventHandlerDatabaseReader : EventHandlerReader
	{
		public EventHandlerDatabaseReader()
		{
		}

		public override List<EventHandlerRow> ReadEventHandlerRows(System.Guid eventType)
		{
			string sql = @"SELECT handlerName, handlerClass, assemblyPathName " +
				         @"FROM [dbo].[applicationEventHandlers] " +
						 @"WHERE eventType = @eventType";

			// GetSqlConnection hands back an already open connection, and the using block closes
			// it on return or on an exception.
			using (SqlConnection conn = GetSqlConnection())
			{
				DataTable table = new DataTable();
				SqlDataAdapter dataAdapter = new SqlDataAdapter(sql, conn);
				// The Guid is sent in its default hyphenated text form, so the eventType column is
				// matched as text.
				dataAdapter.SelectCommand.Parameters.AddWithValue("@eventType", eventType.ToString());
				dataAdapter.Fill(table);

				List<EventHandlerRow> eventHandlerRows = new List<EventHandlerRow>();
				foreach (DataRow row in table.Rows)
				{
					// ToString turns a DBNull column into an empty string, never null.
					string handlerName = row["handlerName"].ToString();
					string className = row["handlerClass"].ToString();
					string assemblyPathName = row["assemblyPathName"].ToString();
					// Each row carries the event type that was queried rather than a value read
					// from the table.
					eventHandlerRows.Add(new EventHandlerRow(eventType, handlerName, className, assemblyPathName));
				}

				return eventHandlerRows;
			}
		}

		/// <summary>
		/// The caller owns the opened connection and must dispose it.
		/// </summary>
		private SqlConnection GetSqlConnection()
		{
			SqlConnection conn = new SqlConnection(ConnectionFactory.ConnectionString);
			conn.Open();
			return conn;
		}
	}

	/// <summary>
	/// This class stores the data served up by the EventHandlerReader.  
	/// </summary>
	public class EventHandlerRow
	{
		private System.Guid m_eventType;
		private string m_handlerName;
		private string m_className;
		private string m_assemblyPathName;

		/// <summary>
		/// The values are fixed here, because the class exposes only getters.
		/// </summary>
		internal EventHandlerRow(System.Guid eventType, string handlerName, string className, string assemblyPathName)
		{
			m_eventType = eventType;
			m_handlerName = handlerName;
			m_className = className;
			m_assemblyPathName = assemblyPathName;
		}

		public System.Guid EventType 
		{ 
			get { return m_eventType; }
		}

		public string HandlerName 
		{
			get { return m_handlerName; }
		}

		public string ClassName 
		{
			get { return m_className; }
		}

		public string AssemblyPathName 
		{
			get { return m_assemblyPathName; }
		}
	}
}
