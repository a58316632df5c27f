/*
 * Decides whether the logged-in administrator may act on an agent named by its numeric id, and can
 * end a web response with a JSON failure when not. UserCanAccess rejects ids that are not all
 * digits, passes master admins, limits VSA users to the agent whose id equals their name, and
 * sends the rest to AgentIsInAdminScope. AgentIsInAdminScope counts the agent in
 * fn_ScopedOrgMachines for the session and caches one answer in the ASP.NET session.
 * GetSubSelectForAgentGuidsUserCanAccess gives callers an SQL sub-select of allowed agents, built
 * from group names before version 5.9 and from the scoped function after.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Web;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.Security
{
    public class AgentGuidAccess
    {
        public static bool UserCanAccess(string agentGuid)
        {
            // Only digit strings pass: "123" goes on, while "12a" returns false.
            var regex = new Regex(@"^[0-9]+$");
            if (!regex.IsMatch(agentGuid)) return false;

            if (string.IsNullOrEmpty(agentGuid)) return true;

            var sessionId = VSASession.GetSessionId();
            var adminInfo = AdminInfo.GetLoggedInAdminInfo(sessionId);
            
            if (adminInfo.IsMaster) return true;
            if (adminInfo.IsVSAUser) return agentGuid == adminInfo.Name;

            return AgentIsInAdminScope(agentGuid, sessionId);
        }

        public static bool AgentIsInAdminScope(string agentGuid, int sessionId)
        {
            var cachedValue = default(int?);

            // The session caches one agent at a time under shared keys, so asking about a
            // different agent id queries again and replaces the stored pair.
            var session = HttpContext.Current.Session;
            if (session != null)
            {
                // Is the cached value too old?
                if ((session["AgentIsInAdminScopeTimeout"] != null) &&
                    ((DateTime)session["AgentIsInAdminScopeTimeout"] < DateTime.Now))
                {
                    // On expiry the count is reloaded at once, and a new deadline is set below.
                    session.Remove("AgentIsInAdminScopeTimeout");
                    session.Remove("AgentIsInAdminScopeValue");
                    cachedValue = GetAgentIsInAdminScopeValue(agentGuid, sessionId);
                }
                else
                {
                    cachedValue = agentGuid == (string)session["AgentIsInAdminScopeAgentGuid"]
                        ? (int?)session["AgentIsInAdminScopeValue"]
                        : null;
                    
                    if (!cachedValue.HasValue)
                        cachedValue = GetAgentIsInAdminScopeValue(agentGuid, sessionId);
                }

                // The deadline is set only when missing, so later hits never extend it: with a
                // 10-minute timeout parameter, a count cached at minute 0 is reused until minute
                // 10.
                if (session["AgentIsInAdminScopeTimeout"] == null)
                    session["AgentIsInAdminScopeTimeout"] = DateTime.Now.AddMinutes(Params.AgentIsInAdminScopeTimeout);
            }
            else
                cachedValue = GetAgentIsInAdminScopeValue(agentGuid, sessionId);

            return (cachedValue.GetValueOrDefault() > 0 && cachedValue.HasValue);
        }
        
        /// <summary>
        /// Stores the count together with its agent id, so AgentIsInAdminScope can later check that
        /// a cached count belongs to the agent being asked about.
        /// </summary>
        private static int GetAgentIsInAdminScopeValue(string agentGuid, int sessionId)
        {
            var query =
                "SELECT COUNT(*) FROM [dbo].[fn_ScopedOrgMachines] (@sessionId) WHERE ID = @agentGuid";
            var cmd = new SqlCommand(query)
            {
                Parameters =
                {
                    new SqlParameter("sessionId", sessionId),
                    new SqlParameter("agentGuid", agentGuid)
                }
            };
            var result = Convert.ToInt32(GenericClient.ExecuteScalar(cmd));

            if (HttpContext.Current.Session != null)
            {
                HttpContext.Current.Session["AgentIsInAdminScopeValue"] = result;
                HttpContext.Current.Session["AgentIsInAdminScopeAgentGuid"] = agentGuid;
            }

            return result;
        }

        /// <summary>
        /// Outside an HTTP request it does nothing, and an empty id is refused unless
        /// allowEmptyGuids is true.
        /// </summary>
        public static void EndCurrentResponseIfUserCannotAccess(string agentGuid, bool allowEmptyGuids = false)
        {
            if (HttpContext.Current == null)
                return;

            if (string.IsNullOrEmpty(agentGuid))
            {
                if (!allowEmptyGuids)
                {
                    HttpContext.Current.Response.Write("{ \"success\": false, \"msg\": \"" + Xlate.Translate("No agent was specified") + "\" }");
                    // Response.End stops the request by throwing ThreadAbortException, so code
                    // after the call does not run.
                    HttpContext.Current.Response.End();
                }
            }
            else
            {
                if (!UserCanAccess(agentGuid))
                {
                    HttpContext.Current.Response.Write("{ \"success\": false, \"msg\": \"" + Xlate.Translate("You do not have rights to this agent") + "\" }");
                    HttpContext.Current.Response.End();
                }
            }
        }

        public static void GetSubSelectForAgentGuidsUserCanAccess(out string sqlSubSelect, out SqlParameter[] sqlParameters)
        {
            // Before 5.9
            if (VSAVersion.GetVSAVersion() < new Version(5, 9))
            {
                var groupIdStrings = Browser.GroupFilter.GetValidGroupIdFilterListForAdmin();
                var groupWhereString = "";
                var groupParameters = new List<SqlParameter>();
                // Two groups give "@groupId0,@groupId1,", and the trailing comma is cut below.
                foreach (var groupId in groupIdStrings)
                {
                    var parameterName = "groupId" + groupParameters.Count;
                    groupWhereString += "@" + parameterName + ",";
                    groupParameters.Add(new SqlParameter(parameterName, groupId));
                }

                // With no groups the sub-select yields one NULL, and an IN against NULL never
                // matches, so callers get no agents.
                if (groupWhereString.Length == 0)
                {
                    sqlSubSelect = "(SELECT NULL)";
                    sqlParameters = new SqlParameter[] {};
                    return;
                }

                groupWhereString = sqlSubSelect = "(SELECT agentGuid FROM machNameTab m\r\n" +
                                                  "\t\t\t\t\t\t\t\t\t\tWHERE m.groupName IN ("
                                                  + groupWhereString.Substring(0, groupWhereString.Length - 1)
                                                  + "))";
                sqlParameters = groupParameters.ToArray();
            }
            // 5.9 and later
            else
            {
                // From 5.9 the database function scopes machines by session, so the session id is
                // the only parameter.
                sqlSubSelect = "(SELECT ID FROM [dbo].[fn_ScopedOrgMachines] (@sessionId))";
                var sessionId = VSASession.GetSessionId();
                sqlParameters = new[] { new SqlParameter("sessionId", sessionId) };
            }
        }
    }
}
