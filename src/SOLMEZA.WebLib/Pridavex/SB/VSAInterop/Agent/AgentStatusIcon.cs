/*
 * Produces the HTML for an agent's status icon. The icon file and title text are chosen by the
 * agent's online state, rendered with either a hover-dashboard handler or a plain tooltip, and
 * optionally wrapped in a link. The GUID overload checks access, loads the agent's label row, and
 * passes it to the DataRow overload with a fresh cache. Callers rendering many rows can share one
 * dictionary, so the per-admin settings (24-hour time, hover delay and link access) are looked up
 * once and reused. An empty string comes back when access is denied or the query does not return
 * exactly one row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.Agent
{
    public class AgentStatusIcon
    {
        /// <summary>
        /// Keys into the request cache; each helper below stores its value under one of these.
        /// </summary>
        protected const string ShouldShowLinkProp = "ShouldShowLinkToLiveConnect";
        protected const string Use24HourTimeProp = "Use24HourTime";
        protected const string AgentHoverDelayProp = "AgentHoverDelay";


        public static string BuildIcon(string agentGuid)
        {
            string icon = string.Empty;

            // Without access the result is an empty string; nothing is thrown.
            if (AgentGuidAccess.UserCanAccess(agentGuid))
            {
                // Get agent label info from the database
                string query = @"
					SELECT 	aLbl.agentGuidStr,
							aLbl.displayName,
							aLbl.timezoneOffset,
							ISNULL(aLbl.showToolTip, 0) AS showToolTip,
							ISNULL(aLbl.toolTipNotes, '') AS toolTipNotes,
							ISNULL(aLbl.online, 199) AS online, 
							aLbl.transitionTime,
							ISNULL(aLbl.currentLogin, '') AS currentLogin
					FROM users u
						INNER JOIN
							vAgentLabel aLbl
						ON u.agentGuid = aLbl.agentGuid
					WHERE u.agentGuid = @agentGuid";

                // The ISNULL defaults keep showToolTip, toolTipNotes, online and currentLogin from
                // being DBNull. A NULL online becomes 199, which falls into the never-checked-in
                // case.
                DataTable table = DB.GenericClient.ExecuteDataTable(new SqlCommand(query)
                {
                    Parameters = { new SqlParameter("agentGuid", agentGuid)}
                });

                // Zero or duplicate rows produce no icon.
                if (table.Rows.Count == 1)
                {
                    DataRow row = table.Rows[0];
                    // A new cache per call means each GUID-based call looks the settings up again.
                    Dictionary<string, object> requestCache = new Dictionary<string, object>();
                    icon = BuildIcon(row, requestCache);
                }
            }
            return icon;
        }

        /// <summary>
        /// The row must have the agentGuidStr, timezoneOffset, showToolTip, toolTipNotes, online,
        /// transitionTime and currentLogin columns. showToolTip and online must not be DBNull,
        /// because Convert.ToInt32 is applied to them directly.
        /// </summary>
        public static string BuildIcon(DataRow row, Dictionary<string, object> requestCache)
        {
            // Set date/time formats based on user settings
            string dateTimeFormat = Use24HourTime(requestCache) 
                ? "ddd MMM dd HH:mm:ss zzz yyyy" 
                : "ddd MMM dd hh:mm:ss tt zzz yyyy";

            // This second Use24HourTime call is answered from the cache filled by the first.
            string hoverDateTimeFormat = Use24HourTime(requestCache) 
                ? "dddd, MMMM dd, yyyy HH:mm:ss" 
                : "dddd, MMMM dd, yyyy hh:mm:ss tt";

            // Display the agent's time info
            string agentTime = "";
            if (row["timezoneOffset"] != DBNull.Value)
            {
                // UTC + Timezone Offset = Agent Time
                DateTime dtAgent = DateTime.UtcNow;
                // The offset is subtracted in minutes: 300 gives UTC minus 5 hours, and -60 gives
                // UTC plus 1 hour.
                dtAgent = dtAgent.AddMinutes(-1L * Convert.ToInt64(row["timezoneOffset"]));
                agentTime = "\r\n" + Xlate.Translate("Time at agent") + ": " + Xlate.DateTimeFormat(dtAgent, hoverDateTimeFormat);
            }

            // Display the time of the last transition
            string lastCheckIn;
            // A NULL transition time shows as a translated "unknown" in the offline and idle
            // titles.
            if (row["transitionTime"] == DBNull.Value)
            {
                lastCheckIn = Xlate.Translate("unknown");
            }
            else
            {
                lastCheckIn = Xlate.DateTimeFormat(Convert.ToDateTime(row["transitionTime"]), dateTimeFormat);
            }

            // The title starts with the agent-time line and any admin notes; each state case below
            // prepends its status text.
            string iconTitle = agentTime;
            if (Convert.ToInt32(row["showToolTip"]) == 1)
            {
                // Display any additional info from the admin
                iconTitle += "\r\n" + Convert.ToString(row["toolTipNotes"]);
            }

            string iconFile;
            // 0 selects offline, 1 active, 2 idle, 197 template, 198 suspended, and 199 or any
            // unlisted value never checked in.
            switch (Convert.ToInt32(row["online"]))
            {
                case 0:
                    iconFile = "stop_offline.gif";
                    iconTitle = Xlate.Translate("Agent is offline since") + " " + lastCheckIn + iconTitle;
                    break;

                case 1:
                    string currentLogin = Convert.ToString(row["currentLogin"]);
                    // Online with no login name uses the plain online icon, in both case 1 and
                    // case 2.
                    if (string.IsNullOrEmpty(currentLogin))
                    {
                        iconFile = "go.gif";
                        iconTitle = Xlate.Translate("Agent is online") + iconTitle;
                    }
                    else
                    {
                        iconFile = "go_login.gif";
                        iconTitle = currentLogin + " - " + Xlate.Translate("currently logged in and active") + iconTitle;
                    }
                    break;

                case 2:
                    string currentLogin2 = Convert.ToString(row["currentLogin"]);
                    if (string.IsNullOrEmpty(currentLogin2))
                    {
                        iconFile = "go.gif";
                        iconTitle = Xlate.Translate("Agent is online") + iconTitle;
                    }
                    else
                    {
                        iconFile = "go_login_idle.gif";
                        iconTitle = currentLogin2 + " - " + Xlate.Translate("currently logged in but inactive since") + " " + lastCheckIn + iconTitle;
                    }
                    break;

                case 197: // VCR-1340 Service Desk display icon for templates
                    iconFile = "templateLink.png";
                    iconTitle = Xlate.Translate("Service template") + iconTitle;
                    break;

                case 198: // VA-1070 add support for suspend on status icon
                    iconFile = "SymbolStop2.png";
                    iconTitle = Xlate.Translate("Agent is suspended") + iconTitle;
                    break;

                case 199:
                default:
                    iconFile = "stop_checkin.gif";
                    iconTitle = Xlate.Translate("Agent has never checked in") + iconTitle;
                    break;
            }

            // In VSA versions 6.0.1.90 and higher display the hoverover dashboard, <KES-1528>
            bool extendedHover = VSAVersion.GetVSAVersionAsInt() >= 6000190;
            string imgTag = string.Empty;
            // The hover form passes the GUID and hover delay into enterIcon. The plain form puts
            // the built title into a single-quoted title attribute, replacing single quotes with
            // &#39; so they cannot end the attribute.
            if (extendedHover)
            {
                imgTag = string.Format(@"<img onmouseover='enterIcon(""{1}"", this, {2})' onmouseout='exitIcon()' onclick='hideAgentDash();' border='0' hspace='2' src='/vsaPres/App_Themes/0/images/SIZE16/General/{0}' />",
                                                iconFile,
                                                Convert.ToString(row["agentGuidStr"]),
                                                AgentHoverDelay(requestCache));
            }
            else
            {
                imgTag = string.Format(@"<img border='0' hspace='2' src='/vsaPres/App_Themes/0/images/SIZE16/General/{0}' title='{1}' />",
                                                iconFile,
                                                iconTitle.Replace("\'", "&#39;"));
            }
            string newLink;
            // The anchor's onclick calls singleMach with the agent GUID.
            if (ShouldShowLink(requestCache))
            {
                newLink = string.Format("<a href='#{0}' onclick='return singleMach(event, \"{0}\");'>{1}</a>",
                                        Convert.ToString(row["agentGuidStr"]), 
                                        imgTag);
            }
            else
            {
                newLink = imgTag;
            }

            // The trailing non-breaking space separates the icon from whatever follows it.
            return newLink + "&nbsp;";
        }

        /// <summary>
        /// Grabs the logged in user's AppSession and queries whether they have access to the LiveConnect tab or not.
        /// </summary>
        /// <returns>True if the user does have access to LiveConnect.</returns>
        protected static bool ShouldShowLink(Dictionary<string, object> requestCache)
        {
            // Only this method writes this key, so the stored value is a bool.
            if (requestCache.ContainsKey(ShouldShowLinkProp))
            {
                return (bool)requestCache[ShouldShowLinkProp];
            }
            // eURL-1830 warning: some places call BuildIcon from a thread without a web session (svctask) so
            // we can not rely on session being there

            string sql = @"SELECT dbo.fn_CheckAccess((SELECT TOP 1 adminGroupId FROM appSession WHERE appSessionId = @sessionId), @LiveConnectTabId) AS accessFlag";

            SQLParams sqlParams = new SQLParams
                                      {
                                          {"LiveConnectTabId", FunctionAccess.TabId.LiveConnect},
                                          {"sessionId", VSASession.GetSessionId()}
                                      };

            // Access is granted only when fn_CheckAccess returns a positive number, and the result
            // is cached for later rows.
            bool hasAccess = SQLClientExecute.ScalarOperation<int>(sql, sqlParams) > 0;
            requestCache[ShouldShowLinkProp] = hasAccess;
            return hasAccess;
        }

        /// <summary>
        /// Based on the Admin's settings, tells whether times are displayed as 12 (10:00 PM) or 24 (22:00) hour.
        /// </summary>
        /// <returns>True if times are displayed in 24 hour format.</returns>
        protected static bool Use24HourTime(Dictionary<string, object> requestCache)
        {
            if (requestCache.ContainsKey(Use24HourTimeProp))
            {
                return (bool)requestCache[Use24HourTimeProp];
            }
            // On a cold cache, Use24HourTime and AgentHoverDelay each call GetLoggedInAdminInfo,
            // so the admin info can be fetched twice per cache.
            AdminInfo info = AdminInfo.GetLoggedInAdminInfo();
            requestCache[Use24HourTimeProp] = info.TimeFormat24;
            return info.TimeFormat24;
        }

        /// <summary>
        /// Gets the number of milliseconds before the agent dashboard is supposed to "popup" on icon mouseover.
        /// </summary>
        /// <returns>The Agent Hover Delay in milliseconds.</returns>
        protected static int AgentHoverDelay(Dictionary<string, object> requestCache)
        {
            if (requestCache.ContainsKey(AgentHoverDelayProp))
            {
                return (int)requestCache[AgentHoverDelayProp];
            }
            AdminInfo info = AdminInfo.GetLoggedInAdminInfo();
            // Stored as an int, which the cast above relies on.
            requestCache[AgentHoverDelayProp] = info.AgentHoverDelay;
            return info.AgentHoverDelay;
        }
    }
}
