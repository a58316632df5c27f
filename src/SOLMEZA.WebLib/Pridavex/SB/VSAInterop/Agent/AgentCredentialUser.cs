/*
 * Holds an agent GUID and the user name stored for it in the credential table, read once in the
 * constructor and exposed read-only. If the query yields null or DBNull, Convert.ToString turns
 * that into an empty string.
 */
using System;
using Pridavex.SB.VSAInterop.DB;
using System.Data.SqlClient;

namespace Pridavex.SB.VSAInterop.Agent
{
	public class AgentCredentialUser
	{
        #region Properties

		private readonly string m_agentGuid;

		public string AgentGuid
		{
			get { return m_agentGuid; }
		}

		private readonly string m_credentialUserName;

		public string CredentialUserName
		{
			get { return m_credentialUserName; }
		}

        #endregion Properties

        #region Constructors

		public AgentCredentialUser ( string agentGuid )
		{
			m_agentGuid = agentGuid;
			// m_agentGuid must be assigned before this call, because the query binds it.
			m_credentialUserName = GetCredentialUserName();
		}

        #endregion Constructors

        #region Operations

		private string GetCredentialUserName()
		{
			string sql = @"
				SELECT userName
				FROM credential
				WHERE agentGuid = @agentGuid";

			return Convert.ToString( GenericClient.ExecuteScalar(new SqlCommand(sql)
			                                                     {
			                                                     	Parameters = { new SqlParameter("agentGuid", m_agentGuid) }
			                                                     }));
		}

        #endregion Operations
	}
}
