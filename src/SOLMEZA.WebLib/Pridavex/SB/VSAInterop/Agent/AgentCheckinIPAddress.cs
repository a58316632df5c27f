/*
 * Looks up an agent's primary and secondary check-in server addresses and port from the users
 * table by agent GUID, and exposes them as read-only strings. The constructor runs the query once.
 * If no row matches, or the primary address comes back empty, it throws
 * LookupKServerCheckinIPAddressesFailed. Any other exception raised during the lookup is wrapped
 * in that same type, with the original kept as the inner exception.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;

#region Exceptions

/// <summary>
/// Raised when the check-in addresses cannot be read; the message carries only the agent GUID. It
/// is declared before the namespace block, so it sits in the global namespace.
/// </summary>
public class LookupKServerCheckinIPAddressesFailed : ApplicationException
{
    public LookupKServerCheckinIPAddressesFailed(string agentGuid)
        : base("AgentGUID = '" + agentGuid + "'")
    {
    }

    public LookupKServerCheckinIPAddressesFailed(string agentGuid, Exception nested)
        : base("AgentGUID = '" + agentGuid + "'", nested)
    {
    }
}

#endregion Exceptions

namespace Pridavex.SB.VSAInterop.Agent
{
    public class AgentCheckinIPAddress
    {
        public const string LoopbackAddress = "127.0.0.1";

        public AgentCheckinIPAddress(string agentGuid)
        {
			try
			{
                LookupKServerCheckinIPAddresses(agentGuid);

                if ( m_primaryKServer == null || m_primaryKServer.Length == 0 )
                {
                    throw new LookupKServerCheckinIPAddressesFailed(agentGuid);
                }
			}
			catch ( LookupKServerCheckinIPAddressesFailed )
			{
				// Rethrows the failure raised just above as it is, instead of wrapping it in a
				// second instance.
				throw;
			}
			catch ( Exception ex )
			{
                throw new LookupKServerCheckinIPAddressesFailed(agentGuid, ex);
			}
        }

        /// <summary>
        /// Returns the same field as PrimaryKServerCheckInIPAddress.
        /// </summary>
        public string IPAddress
        {
            get { return m_primaryKServer; }
        }


        public string KServerPort
        {
            get { return m_kserverPort; }
        }

        public string PrimaryKServerCheckInIPAddress
        {
            get { return m_primaryKServer; }
        }

        public string SecondaryKServerCheckInIPAddress
        {
            get { return m_secondaryKServer; }
        }

		private void LookupKServerCheckinIPAddresses(string agentGuid)
		{
			string sql = @"
					SELECT 
						ISNULL(PrimaryKServer, '0.0.0.0') AS primaryKServer,
						ISNULL(SecondaryKServer, '0.0.0.0') AS secondaryKServer,
						ISNULL(KserverPort, '0') AS kserverPort
					FROM users
					WHERE agentGuid = @agentGuid";

			DataTable tblResults = GenericClient.ExecuteDataTable(new SqlCommand(sql)
			                                                      {
			                                                      	Parameters = { new SqlParameter("agentGuid", agentGuid) }
			                                                      });
			// Only the first row is read; any further matches are ignored.
			if ( tblResults.Rows.Count > 0 )
			{
				DataRow row = tblResults.Rows[0];
				m_primaryKServer = Convert.ToString ( row["primaryKServer"] );
				m_secondaryKServer = Convert.ToString ( row["secondaryKServer"] );
				m_kserverPort = Convert.ToString ( row["kserverPort"] );
			}
		}

        private string m_primaryKServer;
        private string m_secondaryKServer;
        private string m_kserverPort;
    }
}
