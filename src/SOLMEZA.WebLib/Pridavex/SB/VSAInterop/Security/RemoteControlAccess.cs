/*
 * Loads the remote-control notification policy that applies to one agent and exposes it through
 * read-only properties. The constructor runs the lookup at once: a policy row stored for the agent
 * wins, otherwise rows for any group of the given admin are read, and if neither exists,
 * translated default texts are used. GroupPolicyApplied tells callers whether the group fallback
 * supplied the values. SetAccessForMachine writes a machine policy, replacing any existing row for
 * that agent.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.Security
{
    public class RemoteControlAccess
    {
        #region Constructors

        /// <summary>
        /// Uses the currently logged-in admin for the group fallback.
        /// </summary>
        public RemoteControlAccess(string agentGuid)
            : this(
                agentGuid, AdminInfo.GetLoggedInAdminInfo())
        {
        }

        /// <summary>
        /// adminInfo may be null, in which case only the machine policy is looked up.
        /// </summary>
        public RemoteControlAccess(string agentGuid, AdminInfo adminInfo)
        {
            m_agentGuid = agentGuid;
            m_adminInfo = adminInfo;
            m_requiresNote = false;
            m_shouldNotifyWhenSessionEnds = false;
            m_terminationText = string.Empty;
            m_notificationType = RemoteControlNotificationType.SilentlyTakeControl;
            m_notificationAlert = string.Empty;
            m_notificationPrompt = string.Empty;

            LoadRemoteControlAccess();
        }

        #endregion

        #region Methods

        private void LoadRemoteControlAccess()
        {
            var dt = QueryBasedOnMachine();

            // The group query dereferences m_adminInfo, so it runs only when an admin is known and
            // no machine row exists.
            if (dt.Rows.Count == 0 && m_adminInfo != null)
            {
                dt = QueryBasedOnGroup();
                m_groupPolicyApplied = (dt.Rows.Count > 0);
            }

            // Only the first row is used. Without ORDER BY, the database decides which row comes
            // first when the admin's groups have several policies.
            if (dt.Rows.Count > 0)
            {
                m_requiresNote = Convert.ToBoolean(dt.Rows[0]["requireRcNote"]);
                m_shouldNotifyWhenSessionEnds = Convert.ToBoolean(dt.Rows[0]["terminateNotify"]);
                m_terminationText = Convert.ToString(dt.Rows[0]["terminateText"]);
                m_notificationType = (RemoteControlNotificationType) Convert.ToInt32(dt.Rows[0]["remoteControlNotify"]);
                m_notificationAlert = Convert.ToString(dt.Rows[0]["notifyText"]);
                m_notificationPrompt = Convert.ToString(dt.Rows[0]["askText"]);

                // Stored texts keep > and < as &gt; and &lt;. Only these two entities are turned
                // back, so text such as &amp; stays as stored.
                m_terminationText = m_terminationText.Replace("&gt;", ">").Replace("&lt;", "<");
                m_notificationAlert = m_notificationAlert.Replace("&gt;", ">").Replace("&lt;", "<");
                m_notificationPrompt = m_notificationPrompt.Replace("&gt;", ">").Replace("&lt;", "<");
            } 
            else 
            {
                // The defaults are no note, no end notice and silent takeover, with texts that
                // hold the <admin> placeholder.
                m_requiresNote = false;
                m_shouldNotifyWhenSessionEnds = false;
                m_terminationText = Xlate.Translate("The system administrator <admin> has terminated the remote control session.");
                m_notificationType = RemoteControlNotificationType.SilentlyTakeControl;
                m_notificationAlert = Xlate.Translate("The system administrator <admin> is about to remote control your computer.");
                m_notificationPrompt = Xlate.Translate("The system administrator <admin> is asking to remotely control your computer. OK to allow remote control?");
            }
        }

        /// <summary>
        /// Reads every policy row for any group the admin has in adminGroupAcl, so the result can
        /// hold more than one row.
        /// </summary>
        private DataTable QueryBasedOnGroup()
        {
            const string query = @"	SELECT
						remoteControlNotify, notifyText, askText, terminateNotify, terminateText, requireRcNote
					FROM
						rcNotifyPolicy
					WHERE
						adminGroupId IN (SELECT adminGroupId FROM adminGroupAcl WHERE adminId = @adminId)";

            return GenericClient.ExecuteDataTable(
                                        new SqlCommand(query)
                                            {
                                                Parameters =
                                                    {
                                                        new SqlParameter("adminId", m_adminInfo.ID)
                                                    }
                                            });
        }

        /// <summary>
        /// Reads the policy row keyed directly by the agent id.
        /// </summary>
        private DataTable QueryBasedOnMachine()
        {
            string query = @"	SELECT
						remoteControlNotify, notifyText, askText, terminateNotify, terminateText, requireRcNote
					FROM
						rcNotifyPolicy
					WHERE
						agentGuid = @agentGuid";

            return GenericClient.ExecuteDataTable(
                                        new SqlCommand(query)
                                            {
                                                Parameters =
                                                    {
                                                        new SqlParameter("agentGuid", m_agentGuid)
                                                    }
                                            });
        }

        /// <summary>
        /// Replaces the agent's policy with one row whose adminGroupId is 0, deleting first so the
        /// agent keeps a single row. Texts are cut to at most 200 characters: a 250-character alert
        /// stores its first 200, while a 50-character one is kept whole. None of the three texts
        /// may be null, since their Length is read.
        /// </summary>
        public static void SetAccessForMachine(string agentGuid, bool requiresNote, bool notifyWhenSessionEnds, string terminationText, RemoteControlNotificationType notificationType, string notificationAlert, string notificationPrompt)
        {
            const string query = @"	DELETE FROM rcNotifyPolicy WHERE agentGuid = @agentGuid;

					INSERT INTO rcNotifyPolicy
						(agentGuid, adminGroupId, remoteControlNotify, notifyText, askText, terminateNotify, terminateText, requireRcNote)
					VALUES
						(@agentGuid, 0, @remoteControlNotify, @notifyText, @askText, @terminateNotify, @terminateText, @requireRcNote)";

            GenericClient.ExecuteNonQuery(
                                        new SqlCommand(query)
                                            {
                                                Parameters =
                                                    {
                                                        new SqlParameter("agentGuid", agentGuid),
                                                        new SqlParameter("requireRcNote", requiresNote),
                                                        new SqlParameter("terminateNotify", notifyWhenSessionEnds),
                                                        new SqlParameter("terminateText", terminationText.Substring(0, Math.Min(200, terminationText.Length))),
                                                        new SqlParameter("remoteControlNotify", notificationType),
                                                        new SqlParameter("notifyText", notificationAlert.Substring(0, Math.Min(200, notificationAlert.Length))),
                                                        new SqlParameter("askText", notificationPrompt.Substring(0, Math.Min(200, notificationPrompt.Length)))
                                                    }
                                            });
        }

        #endregion

        #region Variables

        /// <summary>
        /// These policy values are set once during construction; the properties below only read
        /// them.
        /// </summary>
        private readonly string m_agentGuid;
        private readonly AdminInfo m_adminInfo;
        /// <summary>
        /// True only when the machine lookup found nothing and the group lookup returned rows.
        /// </summary>
        private bool m_groupPolicyApplied;
        private bool m_requiresNote;
        private bool m_shouldNotifyWhenSessionEnds;
        private string m_terminationText;
        private RemoteControlNotificationType m_notificationType;
        private string m_notificationAlert;
        private string m_notificationPrompt;

        #endregion

        #region Properties

        public bool GroupPolicyApplied
        {
            get { return m_groupPolicyApplied; }
        }

        public bool RequiresNote
        {
            get { return m_requiresNote; }
        }

        public bool ShouldNotifyWhenSessionEnds
        {
            get { return m_shouldNotifyWhenSessionEnds; }
        }

        public string TerminationText
        {
            get { return m_terminationText; }
        }

        public RemoteControlNotificationType NotificationType
        {
            get { return m_notificationType; }
        }

        public string NotificationAlert
        {
            get { return m_notificationAlert; }
        }

        public string NotificationPrompt
        {
            get { return m_notificationPrompt; }
        }

        #endregion
    }
}
