/*
 * Machine listing that adds, for each agent, the transferred bytes, stored bytes, end time and
 * status of its latest successful backup. For each row it also adds the latest skipped and failed
 * start times, and for the whole filtered set it adds the total stored bytes. The pager query uses
 * only the standard and installed fragments, while the data query also joins the storage fragment.
 * All times are shifted by the logged-in admin's offset from UTC. The constructor wires both
 * mixins to the base listing's row and aggregate events.
 */
using Pridavex.SB.VSAInterop.Admin;
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.MachineList;
using Valtania.DB.SQL;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using Valtania;
using Valtania.DB;

namespace SOLMEZA.WebLib.ViewStorage
{
    public class ViewStorageList : MachineListing
    {
        public ViewStorageList()
            : base()
        {
            // The join keeps each agent's newest Success history row (ROW_NUMBER over endTime
            // DESC, rn = 1). Because it is a LEFT OUTER JOIN, agents with no such row still
            // appear, with null storage columns.
            var storageInformationSqlFragment = new SqlFragment()
            {
                SelectClause = @"	kh.totalDataTransferredBytes AS transferredBytes,
									kh.totalDataStorageUsedActualBytes as storedBytes,
									DATEADD(MINUTE, -1*@timeZoneOffsetFromUTC, kh.endTime) as lastBackupTime,
									kh.status",
                JoinClauseBuilder = (string baseTableAlias) => string.Format(@"	LEFT OUTER JOIN (
																	SELECT data.*
																	FROM (
																		SELECT  helper.*, ROW_NUMBER() OVER (PARTITION BY helper.agentguid ORDER BY helper.endTime DESC) rn
																		FROM solmezaHistory helper
																		WHERE helper.status = 'Success'
																	) data
																	WHERE rn = 1
																) AS kh
																ON kh.agentGuid = u.agentGuid", baseTableAlias),
                OrderBy = new string[] { "displayName", "lastBackupTime DESC" },
                Params = new SQLParams
			    {
				    { "timeZoneOffsetFromUTC", AdminInfo.GetLoggedInAdminInfo().TimeZoneOffsetFromUTC }
			    }
            };

            // The pager list omits storageInformationSqlFragment, so its SQL has no history join.
            this.PagerSqlFragments = new List<SqlFragment>()
		    {
			    new StandardSqlFragment(),
			    new SolmezaInstalledFragment()
		    };

            this.SqlFragments = new List<SqlFragment>()
		    {
			    new StandardSqlFragment(),
			    new SolmezaInstalledFragment(),
			    storageInformationSqlFragment
		    };

            this.MixinAggregate += CalculateStorageForGroup;
            this.MixinRow += AddFailedAndSkipped;
        }

        /// <summary>
        /// Runs two scalar queries per machine row, one for Skipped and one for Failed, each taking
        /// the newest startTime. Always returns true.
        /// </summary>
        public bool AddFailedAndSkipped(JObject data, DataRow row, Dictionary<string, object> requestCache)
        {
            var sqlStringTemplate = @"
				SELECT 
					TOP(1) DATEADD(MINUTE, -1 * @timeZoneOffsetFromUTC, startTime) FROM solmezaHistory 
				WHERE 
					status = @status 
						AND 
					agentGuid = @agentGuid
				ORDER BY 
					startTime DESC";


            // agentGuidStr is read from the row. The offset is read once here and reused for both
            // queries.
            SQLParams sqlParamsTemplate = new SQLParams
            {
                { "status", "Skipped" },
                { "timeZoneOffsetFromUTC", AdminInfo.GetLoggedInAdminInfo().TimeZoneOffsetFromUTC },
                { "agentGuid", Convert.ToString(row["agentGuidStr"]) }
            };

            var lastSkipped = SQLClientExecute.ScalarOperation<DateTime>(sqlStringTemplate, sqlParamsTemplate);

            // A DateTime.MinValue result is treated as no matching history and written as JSON
            // null.
            if (DateTime.MinValue == lastSkipped)
            {
                data["lastSkippedDate"] = null;
            }
            else
            {
                data["lastSkippedDate"] = lastSkipped;
            }

            // The same params are reused; only status differs between the two queries.
            sqlParamsTemplate["status"] = "Failed";

            var lastFailed = SQLClientExecute.ScalarOperation<DateTime>(sqlStringTemplate, sqlParamsTemplate);

            if (DateTime.MinValue == lastFailed)
            {
                data["lastFailedDate"] = null;
            }
            else
            {
                data["lastFailedDate"] = lastFailed;
            }

            return true;
        }

        /// <summary>
        /// This calculates the aggregate storage amount for the filtered table.
        /// </summary>
        public void CalculateStorageForGroup(JObject data, string filteredTableName, Dictionary<string, object> requestCache)
        {
            // Sums totalDataStorageUsedActualBytes over each agent's newest Success row. Only
            // agents that are in the filtered table and marked Installed in solmezaAgentSettings
            // count. For example, two agents whose latest successes stored 100 and 250 bytes give
            // 350. ISNULL makes an empty set sum to 0.
            var storageSummarySqlStatement = string.Format(@"
				SELECT ISNULL(SUM(data.totalDataStorageUsedActualBytes), 0) AS storageSummaryTotal
				FROM	(
						SELECT  totalDataStorageUsedActualBytes, ROW_NUMBER() OVER (PARTITION BY kh.agentguid ORDER BY kh.endTime DESC) rn
						FROM solmezaHistory kh   
						LEFT OUTER JOIN  {0} t ON kh.agentGuid = t.agentGuid
						WHERE kh.agentGuid  = t.agentGuid and kh.status = 'Success'
						AND kh.agentGuid IN ( SELECT agentGuid FROM solmezaAgentSettings WHERE installState = 'Installed' )
				) data
				WHERE rn = 1", filteredTableName);
            DataTable res = SQLClientExecute.FillOperation(storageSummarySqlStatement);
            // The total goes only onto the first machine entry, and only when the machines array
            // exists and has values. The unboxing cast requires the column value to be a long.
            if (res.Rows.Count == 1 && data["machines"] != null && data["machines"].HasValues)
            {
                data["machines"][0]["storageSummaryTotal"] = (long)res.Rows[0]["storageSummaryTotal"];
            }
        }
    }
}
