/*
 * Base page for views of a single agent, identified by the agentGuid query parameter. The
 * AgentGuid property reads that parameter and runs the agent access check, which can end the
 * response. The OS info, agent data, online state and version are each built from AgentGuid on
 * first use and cached. Page_Init first runs the inherited tab and function checks, then rejects a
 * missing guid unless AllowEmptyGuids is set.
 */
using System;

using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.Security;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    public abstract class KSingleMachinePage : KSecuredPage
    {
        public class MissingAgentGuidParameter : System.ApplicationException
        {
            public MissingAgentGuidParameter()
                : base()
            {
            }
        }

        /// <summary>
        /// Passed to the access check on the first read of AgentGuid, so it has to be set before
        /// anything reads AgentGuid, including Page_Init.
        /// </summary>
        private bool m_allowEmptyGuids = false;
        public bool AllowEmptyGuids
        {
            get { return m_allowEmptyGuids; }
            set { m_allowEmptyGuids = value; }
        }
        public string m_agentGuid;
        public string AgentGuid
        {
            get
            {
                // When the query string has no agentGuid, the field stays null, so the lookup and
                // the access check run again on every read.
                if (m_agentGuid == null)
                {
                    m_agentGuid = Request.QueryString["agentGuid"];
                    AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(m_agentGuid, m_allowEmptyGuids);
                }
                return m_agentGuid;
            }
        }
        private AgentOsInfo m_osInfo;
        protected AgentOsInfo OsInfo
        {
            get
            {
                if (m_osInfo == null)
                {
                    m_osInfo = new AgentOsInfo(AgentGuid);
                }
                return m_osInfo;
            }
        }
        private AgentData m_agentData;
        protected AgentData AgentData
        {
            get
            {
                if (m_agentData == null)
                {
                    m_agentData = new AgentData(AgentGuid);
                }
                return m_agentData;
            }
        }
        /// <summary>
        /// Nullable so that an offline result (false) is cached too, not just true.
        /// </summary>
        private bool? m_agentOnline = null;
        public bool AgentOnline
        {
            get
            {
                if (!m_agentOnline.HasValue)
                {
                    Agent.AgentOnline ao = new Agent.AgentOnline(AgentGuid);
                    m_agentOnline = ao.Connected;
                }
                return (bool)m_agentOnline;
            }
        }
        /// <summary>
        /// Nullable for the same reason as m_agentOnline: a version of 0 is still cached after the
        /// first lookup.
        /// </summary>
        private int? m_agentVersion = null;
        public int AgentVersion
        {
            get
            {
                if (!m_agentVersion.HasValue)
                {
                    Agent.AgentVersion agentVersion = new Agent.AgentVersion(AgentGuid);
                    m_agentVersion = agentVersion.AgentVersionInfo;
                }
                return (int)m_agentVersion;
            }
        }

        protected bool RemoteControlAllowed
        {
            get { return AgentData.RemoteControlEnabled; }
        }
        protected bool AgentSuspended
        {
            get { return AgentData.AgentSuspended; }
        }

        protected override void Page_Init(object sender, EventArgs e)
        {
            // Call the base function first
            base.Page_Init(sender, e);
            // Check the Non-Virtual page to see if an empty guid is allowed of a page was loaded off this page.
            if (AgentGuid == null || AgentGuid.Length == 0)
            {
                // Reached only after the base access checks have passed. Both null and "" count as
                // missing here.
                if (AllowEmptyGuids == false)
                {
                    throw new KSingleMachinePage.MissingAgentGuidParameter();
                }
            }
        }

    }
}
