/*
 * Resolves an agent GUID to its display name from the vAgentLabel view when constructed. When
 * DisplayName is null, DisplayNameWithDefault substitutes a translated "Unknown Agent GUID"
 * message that contains the GUID.
 */
using System;
using Valtania.DB.SQL;
using Valtania.Diagnostics;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.Agent
{
	public class AgentName
	{
        #region Properties

		private readonly string m_agentGuid;

		public string AgentGuid { get { return m_agentGuid; } }
        
		private readonly string m_displayName;

		public string DisplayName { get { return m_displayName; } }
        
		public string DisplayNameWithDefault { get { return m_displayName ?? Xlate.Format("Unknown Agent GUID: {0}", m_agentGuid); } }

        #endregion Properties

        #region Constructors

		public AgentName(string agentGuid) 
		{
			Contract.Assert(agentGuid != null);

			m_agentGuid = agentGuid;

			// The field is set first because GetDisplayName reads it. The constructor asserts only
			// that the GUID is non-null, while GetDisplayName also asserts that it is non-empty.
			m_displayName = GetDisplayName();
		}

        #endregion

        #region Operations

        private string GetDisplayName()
        {
            Contract.Assert(!String.IsNullOrEmpty(m_agentGuid));

            string sql = @"
					SELECT
						displayName
					FROM
						vAgentLabel
					WHERE
						agentGuid = @agentGuid";

            string displayName = SQLClientExecute.ScalarOperation<string>(sql, new SQLParams {{ "agentGuid", m_agentGuid }});

            return displayName;
        }

        #endregion Operations
	}
}
