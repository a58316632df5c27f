/*
 * Reports whether an agent is connected by reading its online state from agentState once, in the
 * constructor, and caching it as an AgentUsageStatus.
 */
using System;

using Valtania.Diagnostics;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.Agent
{
	public class AgentOnline
	{
		public class GetAgentOnlineFailed : System.ApplicationException
		{
			public GetAgentOnlineFailed(string agentGuid) : base("AgentGUID ='" + agentGuid + "'")
			{
			}

			public GetAgentOnlineFailed(string agentGuid, Exception nested) : base("AgentGUID = '" + agentGuid + "'", nested)
			{
			}
		}

		/// <summary>
		/// Any failure while loading, including a database error, is rethrown as
		/// GetAgentOnlineFailed carrying the original exception.
		/// </summary>
		public AgentOnline(string agentGuid)
		{
			m_agentGuid = agentGuid;

			try
			{
				LoadAgentState();
			}
			catch (Exception e)
			{
				throw new AgentOnline.GetAgentOnlineFailed(agentGuid, e);
			}
		}

		public AgentUsageStatus UsageStatus
		{
			get { return m_usageStatus; }
		}

		/// <summary>
		/// Idle counts as connected, as well as Online.
		/// </summary>
		public bool Connected
		{
			get { return (UsageStatus == AgentUsageStatus.Online) || (UsageStatus == AgentUsageStatus.Idle); }
		}

		[Obsolete("Use the Connected property if you want Online or Idle, or the UsageStatus property if you care about the difference")]
		public bool online
		{
			get { return Connected; }
		}

		[Obsolete("Create an AgentOnline object and use the Connected property if you want Online or Idle, or the UsageStatus property if you care about the difference")]
		public static bool GetAgentOnline(string agentGuid)
		{
			AgentOnline agentOnlineObj = new AgentOnline(agentGuid);
			return agentOnlineObj.Connected;
		}

		/// <summary>
		/// The KServer's own GUID is reported Online without a query. For any other agent the
		/// integer from agentState.online, with a null column read as 0, is cast straight to
		/// AgentUsageStatus.
		/// </summary>
		void LoadAgentState()
		{
			// for test purposes
			if (m_agentGuid == KServerGuid.Value)
			{
				m_usageStatus = AgentUsageStatus.Online;
			}
			else
			{
				string strSQL =
					@"	SELECT ISNULL(online, 0) AS online
						FROM agentState 
						WHERE agentGuid = @agentGuid";

				m_usageStatus = (AgentUsageStatus)Convert.ToInt32(SQLClientExecute.ScalarOperation(strSQL, new SQLParams() { { "agentGuid", m_agentGuid } }));
			}
		}

		private string m_agentGuid;
		private AgentUsageStatus m_usageStatus;
	}
}
