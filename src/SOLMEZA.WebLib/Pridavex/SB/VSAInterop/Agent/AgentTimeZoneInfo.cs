/*
 * Reads an agent's timezone offset in minutes from the users table once, at construction, and
 * exposes it. A NULL column becomes 0. Any failure is wrapped in the nested
 * GetTimeZoneOffsetFailed, which carries the GUID in its message.
 */
using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;


namespace Pridavex.SB.VSAInterop.Agent
{
	public class AgentTimeZoneInfo
	{
		public AgentTimeZoneInfo(string agentGuid)
		{
			try
			{
				m_timeZoneOffsetFromUTC = GetTimeZoneOffsetFromUTC(agentGuid);
			}
			catch(GetTimeZoneOffsetFailed)
			{
				throw;
			}
			catch(Exception e)
			{
				throw new GetTimeZoneOffsetFailed(agentGuid, e);
			}
		}

		public int TimeZoneOffsetFromUTC
		{
			get { return m_timeZoneOffsetFromUTC; }
		}

		/// <summary>
		/// Query the datastore to get the Timezone offset for the supplied Agent
		/// </summary>
		private static int GetTimeZoneOffsetFromUTC(string agentGuid)
		{
			// Retrieve agent timezone information from DB
			string sql = @"SELECT ISNULL(tzOffsetMin, 0)
					FROM users 
					WHERE agentGuid = @agentGuid";
			// If the query yields null, Convert.ToInt32 returns 0, the same result as a NULL
			// column.
			return Convert.ToInt32(DB.GenericClient.ExecuteScalar(new SqlCommand(sql)
			                                                      {
			                                                      	Parameters = { new SqlParameter("agentGuid", agentGuid) }
			                                                      }));
		}

		public class GetTimeZoneOffsetFailed:ApplicationException
		{
			public GetTimeZoneOffsetFailed(string agentGuid):base("AgentGUID ='" + agentGuid + "'")
			{}

			public GetTimeZoneOffsetFailed(string agentGuid, Exception nested)
				: base("AgentGUID = '" + agentGuid + "'", nested)
			{}
		}

		/// <summary>
		/// Readonly, so the offset is fixed after construction.
		/// </summary>
		private readonly int m_timeZoneOffsetFromUTC;
	}
}
