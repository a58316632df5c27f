/*
 * Lists machines for restore, attaching to each one a count of its solmezaHistory rows plus the
 * path separator and OS type its agent uses. The constructor sets a shorter fragment set for
 * paging and a full set for the row query, and hooks AddPathSeparator onto MixinRow so it can add
 * fields to each row's JSON.
 */
using System;
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Agent;
using System.Data;
using Pridavex.SB.VSAInterop.Admin;
using Newtonsoft.Json.Linq;

namespace SOLMEZA.WebLib.Restore
{
    [CoverageExcludeAttribute]
    public class RestoreMachineList : MachineListing
    {
		public RestoreMachineList()
		{
			// Paging uses only the standard and installed fragments, so the OS columns and the
			// backup count are left out of the pager query.
			PagerSqlFragments = new List<SqlFragment> { 	new StandardSqlFragment(),
															new SolmezaInstalledFragment()
														};
			SqlFragments = new List<SqlFragment> { 	new StandardSqlFragment(),
													new SolmezaInstalledFragment(),
													new OSSqlFragment(),
						                            new SOLMEZARestoreMachineListSqlFragment()
												 };
			MixinRow	+= AddPathSeparator;
		}

        /// <summary>
        /// Derives both added values from the row's osType and osInfo fields and always returns
        /// true.
        /// </summary>
        public bool AddPathSeparator(JObject data, DataRow row, Dictionary<string, object> requestCache)
		{
			string             osType  = Convert.ToString( data["osType"] );
			string             osInfo  = Convert.ToString( data["osInfo"] );

			AgentOsInfo        agentOsInfo = AgentOsInfo.BuildFromInfoAndType( osInfo, osType );
			data["pathSeparator"]      = agentOsInfo.GetAgentPathSeparator();
			data["osVersion"]          = agentOsInfo.OperatingSystemType.ToString();

			return true;
		}

        protected class SOLMEZARestoreMachineListSqlFragment : SqlFragment
		{
			public override string SelectClause {
                // Correlated subquery counting the solmezaHistory rows whose agentGuid matches the
                // base table's row, so a machine with no history gets 0.
                get { return String.Format( @"	(	SELECT
														COUNT(*)
													FROM
														solmezaHistory
													WHERE 
														agentGuid = {0}.agentGuid
												) AS backupCount", BaseTableAlias ); }
				}
		}
	}
}
