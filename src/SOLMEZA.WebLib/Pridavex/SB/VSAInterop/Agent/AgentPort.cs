/*
 * Reads the server listen port from serverInfo when constructed, using 5250 when the column is
 * NULL, and wraps any failure in GetAgentPortFailed.
 */
using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;
namespace Pridavex.SB.VSAInterop.Agent
{
	public class AgentPort
	{
		public AgentPort()
		{
			try
			{
				m_portNumber = GetAgentPortInfo();
			}
			catch ( GetAgentPortFailed )
			{
				throw;
			}
			catch ( Exception ex )
			{
				throw new GetAgentPortFailed ( ex );
			}
		}
			

		public int Port
		{
			get { return m_portNumber; }
		}

		/// <summary>
		/// This method is public; each call reruns the query and overwrites the port that Port
		/// returns.
		/// </summary>
		public int GetAgentPortInfo()
		{
			string sql = @"SELECT ISNULL(listenPort, 5250)
					FROM serverInfo";

			m_portNumber = Convert.ToInt32(GenericClient.ExecuteScalar(new SqlCommand(sql)));

			return m_portNumber;
		}

		private int m_portNumber;
	}
}
