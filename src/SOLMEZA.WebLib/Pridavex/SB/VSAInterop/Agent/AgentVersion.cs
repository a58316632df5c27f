/*
 * Reads an agent's version number from the users table as an int when constructed, using 0 for
 * NULL, and wraps failures in GetAgentVersionFailed.
 */
using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.Agent
{
	public class AgentVersion
	{
		public AgentVersion(string agentGuid)
		{
			try
			{
				m_agentVersion = GetAgentVersionInfo (agentGuid);
			}
			catch ( GetAgentVersionFailed )
			{
				throw;
			}
			catch ( Exception ex )
			{
				throw new GetAgentVersionFailed ( agentGuid, ex );
			}
		}
			

		public int AgentVersionInfo
		{
			get { return m_agentVersion; }
		}

		/// <summary>
		/// This method is public; each call re-queries and overwrites the value that
		/// AgentVersionInfo returns.
		/// </summary>
		public int GetAgentVersionInfo(string agentGuid)
		{
			string sql = @"
					SELECT ISNULL(agentVersion, 0) AS agentVersion
					FROM users
					WHERE agentGuid = @agentGuid";

            SqlCommand sqlCommand = new SqlCommand(sql);
            sqlCommand.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            m_agentVersion = Convert.ToInt32(GenericClient.ExecuteScalar(sqlCommand));

			return m_agentVersion;
		}

		private int m_agentVersion;
	}
}
