/*
 * Builds the path of an agent's user-profile directory by combining a profiles root with the agent
 * GUID, computed once in the constructor. The root comes from the serverInfo row whose serverName
 * appears in siteParams. It falls back to c:\pridavex\UserProfiles when that lookup yields null or
 * an empty value. UserProfileAuditPath appends an Audit subfolder to the stored path on each read.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using DB=Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.Agent
{
    public class AgentPath
    {
        private readonly string m_agentGuid;
        private readonly string m_userProfilePath;

        public AgentPath(string agentGuid)
        {
            m_agentGuid = agentGuid;
            m_userProfilePath = GetUserProfilePath();
        }

        public string AgentGuid
        {
            get { return m_agentGuid; }
        }

        /// <summary>
        /// Get the UNC path to the agent's userProfile directory
        /// </summary>
        /// <remarks>For example \\My_Kserver_Machine\pridavex\UserProfiles\RandomGuidString</remarks>
        public string UserProfilePath
        {
            get { return m_userProfilePath; }
        }

        /// <summary>
        /// Get the UNC path to the agent's userProfile's Audit directory
        /// </summary>
        /// <remarks>For example \\My_Kserver_Machine\pridavex\UserProfiles\RandomGuidString\Audit</remarks>
        public string UserProfileAuditPath
        {
            get { return Path.Combine(m_userProfilePath, "Audit"); }
        }

        private string GetUserProfilePath()
        {
            string path = @"c:\pridavex\UserProfiles";

            string sql = @"SELECT userProfiles 
							 FROM serverInfo 
							 WHERE serverName IN (
													SELECT serverName 
													FROM siteParams
												 )";

            string serverPath = Convert.ToString(DB.GenericClient.ExecuteScalar(new SqlCommand(sql)));
            // Convert.ToString turns a null or DBNull result into an empty string, which selects
            // the fallback root.
            if (!string.IsNullOrEmpty(serverPath))
            {
                path = serverPath;
            }

            // Example: root "\\srv\share" and GUID "abc" give "\\srv\share\abc".
            return Path.Combine(path, m_agentGuid);
        }
    }
}
