/*
 * Loads the CPU description and processor count recorded for an agent in auditRsltCpu when
 * constructed. With no matching row they become an empty string and 0; with several rows only the
 * first is used. The properties have public setters, so the loaded values can be replaced later.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.Agent
{
    public class AgentProcessor
    {
        public string AgentGuid { get; set; }
        public string Description { get; set; }
        public int ProcessorCount { get; set; }

        public AgentProcessor(string agentGuid)
        {
            AgentGuid = agentGuid;
            // AgentGuid must be assigned first, because the query binds it.
            GetAgentProcessorInfo();
        }

        /// <summary>
        /// Get processor type and quantity of processors for a specified agent.
        /// </summary>
        private void GetAgentProcessorInfo()
        {
            string GetAgentProcessorSql = @"
				SELECT cpuDesc, cpuCount
				FROM auditRsltCpu
				WHERE agentGuid = @agentGuid";
            
			SqlCommand GetAgentProcessorCmd = new SqlCommand(GetAgentProcessorSql);

            GetAgentProcessorCmd.Parameters.Add(new SqlParameter("agentGuid", AgentGuid));

            DataTable getInfoResultsTbl = GenericClient.ExecuteDataTable(GetAgentProcessorCmd);

            if (getInfoResultsTbl.Rows.Count == 0)
            {
                Description = string.Empty;
                ProcessorCount = 0;
                return;
            }

            DataRow row = getInfoResultsTbl.Rows[0];

            Description = Convert.ToString(row["cpuDesc"]);
            // A NULL cpuCount makes Convert.ToInt32 throw, and that exception leaves the
            // constructor unwrapped.
            ProcessorCount = Convert.ToInt32(row["cpuCount"]);
        }
    }
}
