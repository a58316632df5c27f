/*
 * Answers per-agent questions about remote control, suspension, admin contact and partition by
 * reading database rows on demand. Each property checks a nullable backing field and, when it is
 * still null, calls one of three loaders. Each loader fills every field drawn from its table in
 * one query, so the first access to any property of a group also caches its siblings. The VNC
 * flags come from the logged-in admin's defaults rather than from the agent. Nothing is fetched in
 * the constructor.
 */
using System;
using System.Data;
using Valtania.Diagnostics;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.Agent
{
	public class AgentData
	{
        public AgentData(string agentGuid)
		{
			m_agentGuid = agentGuid;
		}

        /// <summary>
        /// The KServer's own GUID is always allowed. Any other agent needs bit 0 of agentFlags set;
        /// for example, agentFlags 3 gives true and 2 gives false.
        /// </summary>
        public bool RemoteControlEnabled
        {
            get { 
                if (m_agentGuid == KServerGuid.Value)
                {
                    return true;
                }
                return (Flags & AgentFlags.RemoteControlAllowed) == AgentFlags.RemoteControlAllowed; }
        }

		public bool VncRestrictTo64Colors
		{
			get { return (VncFlags & VncAdminFlags.RestrictTo64Colors) == VncAdminFlags.RestrictTo64Colors; }
		}

		public bool KVncRestrictTo64Colors
		{
			get { return (KVncFlags & VncAdminFlags.RestrictTo64Colors) == VncAdminFlags.RestrictTo64Colors; }
		}

		/// <summary>
		/// The cast succeeds after LoadUsersTable because both of its branches set the viewer. An
		/// agent with no users row reads as Unselected, so UseKVNC is false for it.
		/// </summary>
		public RemoteControlViewerType RemoteControlViewer
		{
			get
			{
				if (m_remoteControlViewer == null)
				{
					LoadUsersTable();
				}

				return (RemoteControlViewerType)m_remoteControlViewer;
			}
		}

		public bool UseKVNC
		{
			get
			{
				return (RemoteControlViewer == RemoteControlViewerType.KVNC);
			}
		}

		protected AgentFlags Flags
		{
			get
			{
				if (m_agentFlags == null)
				{
					LoadUsersTable();
				}

				return (AgentFlags)m_agentFlags;
			}
		}

		/// <summary>
		/// Loaded together with KVncFlags from the adminDefaults row of the admin currently logged
		/// in, not from anything tied to this agent's GUID.
		/// </summary>
		protected VncAdminFlags VncFlags
		{
			get
			{
				if (m_vncFlags == null)
				{
					LoadAdminDefaultsTable();
				}

				return (VncAdminFlags)m_vncFlags;
			}
		}

		protected VncAdminFlags KVncFlags
		{
			get
			{
				if (m_kVncFlags == null)
				{
					LoadAdminDefaultsTable();
				}

				return (VncAdminFlags)m_kVncFlags;
			}
		}

		public string AdminContactEmail
		{
			get
			{
				if (m_adminContactEmail == null)
				{
					LoadUsersTable();
				}

				return m_adminContactEmail;
			}
		}

		/// <summary>
		/// Only the value 1 counts as suspended. When the agent has no users row this field is left
		/// null, and Convert.ToInt32 of null gives 0, so the result is false.
		/// </summary>
		public bool AgentSuspended
		{
			get
			{
				if (m_agentSuspended == null)
				{
					LoadUsersTable();
				}

				return Convert.ToInt32(m_agentSuspended) == 1;
			}
		}

		/// <summary>
		/// Defaults to 1 both when the column is null and when machNameTab has no row for the
		/// agent.
		/// </summary>
		public decimal PartitionId
		{
			get
			{
				if (m_partitionId == null)
				{
					LoadMachNameTabTable();
				}

				return (decimal)m_partitionId;
			}
		}

		/// <summary>
		/// Reads the first users row for the agent and fills flags, admin contact, suspension and
		/// viewer together. With no row the defaults are no flags, an empty contact and an
		/// Unselected viewer.
		/// </summary>
		protected void LoadUsersTable()
		{
			DataTable tblAgentInfo = SQLClientExecute.FillOperation(@"
				SELECT
					ISNULL(agentFlags, 0) AS agentFlags,
					ISNULL(adminContact, '') AS adminContact,
					ISNULL(remoteControl, 0) AS remoteControl,
					ISNULL(suspendAgent, 0) as suspendAgent
				FROM
					users
				WHERE
					agentGuid = @agentGuid
				", new SQLParams() { { "agentGuid", m_agentGuid } });

			if (tblAgentInfo.Rows.Count > 0)
			{
				DataRow rowAgentInfo = tblAgentInfo.Rows[0];

				m_agentFlags = (AgentFlags)Convert.ToInt32(rowAgentInfo["agentFlags"]);

				if (rowAgentInfo["adminContact"] == System.DBNull.Value)
				{
					m_adminContactEmail = String.Empty;
				}
				else
				{
					m_adminContactEmail = Convert.ToString(rowAgentInfo["adminContact"]);
				}

				m_agentSuspended = Convert.ToInt32(rowAgentInfo["suspendAgent"]);

				m_remoteControlViewer = (RemoteControlViewerType)Convert.ToInt32(rowAgentInfo["remoteControl"]);
			}
			else
			{
				m_agentFlags = AgentFlags.None;
				m_adminContactEmail = String.Empty;
				m_remoteControlViewer = RemoteControlViewerType.Unselected;
			}
		}

		/// <summary>
		/// Needs a logged-in admin. Both flag sets fall back to None when that admin has no
		/// adminDefaults row.
		/// </summary>
		protected void LoadAdminDefaultsTable()
		{
			Pridavex.SB.VSAInterop.Admin.AdminInfo adminInfo = Pridavex.SB.VSAInterop.Admin.AdminInfo.GetLoggedInAdminInfo();

			DataTable tblAdminDefaults = SQLClientExecute.FillOperation(@"
				SELECT
					ISNULL(vncFlags, 0) AS vncFlags,
					ISNULL(kVncFlags, 0) as kVncFlags
				FROM
					adminDefaults
				WHERE
					adminName = @adminName
				", new SQLParams() { { "adminName", adminInfo.Name } });

			if (tblAdminDefaults.Rows.Count > 0)
			{
				DataRow rowAdminDefaults = tblAdminDefaults.Rows[0];

				m_vncFlags = (VncAdminFlags)Convert.ToInt32(rowAdminDefaults["vncFlags"]);
				m_kVncFlags = (VncAdminFlags)Convert.ToInt32(rowAdminDefaults["kVncFlags"]);
			}
			else
			{
				m_vncFlags = VncAdminFlags.None;
				m_kVncFlags = VncAdminFlags.None;
			}
		}

		protected void LoadMachNameTabTable()
		{
			DataTable tblMachNameTab = SQLClientExecute.FillOperation(@"
				SELECT
					ISNULL(partitionId, 1) AS partitionId
				FROM
					machNameTab
				WHERE
					agentGuid = @agentGuid
				", new SQLParams() { { "agentGuid", m_agentGuid } });

			if (tblMachNameTab.Rows.Count > 0)
			{
				DataRow rowMachNameTab = tblMachNameTab.Rows[0];
                m_partitionId = Convert.ToDecimal(rowMachNameTab["partitionId"]);
			}
            else
            {
                m_partitionId = (decimal)1;
            }
		}

        /// <summary>
        /// Only bit 0 is defined here. Other bits read from the database stay in the value but are
        /// ignored by RemoteControlEnabled.
        /// </summary>
        [Flags]
        protected enum AgentFlags
        {
            None = 0,
            RemoteControlAllowed = (1 << 0)
        }

        /// <summary>
        /// Matches the integer stored in users.remoteControl; 5 selects KVNC, which is what UseKVNC
        /// checks for.
        /// </summary>
        public enum RemoteControlViewerType
        {
            Unselected = 0,
            WinVnc = 1,
            Radmin = 2,
            PCAnywhere = 3,
            TerminalServer = 4,
            KVNC = 5
        }

		[Flags]
		protected enum VncAdminFlags
		{ 
			None = 0,
			RestrictTo64Colors = (1 << 0),
			FullScreen = (1 << 1),
			ViewOnly = (1 << 2),
			HideTrayIcon = (1 << 3)
		}

        string m_agentGuid;

		/// <summary>
		/// A null in any of these means its table has not been read yet, which is what the lazy
		/// getters test for.
		/// </summary>
		RemoteControlViewerType? m_remoteControlViewer = null;
		AgentFlags? m_agentFlags = null;
		VncAdminFlags? m_vncFlags = null;
		VncAdminFlags? m_kVncFlags = null;
		string m_adminContactEmail = null;
        int? m_agentSuspended = null;
        decimal? m_partitionId = null;
	}
}
