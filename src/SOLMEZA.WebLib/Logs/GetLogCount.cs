/*
 * Builds a machine listing whose rows carry a backupCount, the number of solmezaHistory rows per
 * agent, limited to agents whose settings state is Installed.
 */
using System;
using System.Web;

using Pridavex.SB.VSAInterop.MachineList;

namespace SOLMEZA.WebLib.Logs
{
	public class GetLogCount : MachineListing
	{
		public GetLogCount()
		{
			var standardFragment = new MachineListing.StandardSqlFragment();
			var installedFragment = new SolmezaInstalledFragment();

			// A correlated subquery tied to the standard fragment's base table alias, so each row
			// counts only its own agent's history.
			var backupsCountFragment = new SqlFragment()
			{
				SelectClause = String.Format( @"
				(	SELECT
						COUNT(*)
					FROM
						solmezaHistory
					WHERE 
						agentGuid = {0}.agentGuid
				) AS backupCount", standardFragment.BaseTableAlias )
			};

			// The pager list leaves out the count subquery, so paging joins only the standard and
			// Installed fragments.
			PagerSqlFragments = new System.Collections.Generic.List<SqlFragment>() { 
				standardFragment, 
				installedFragment,
				
			};
			
			SqlFragments = new System.Collections.Generic.List<SqlFragment>(){
				standardFragment,
				installedFragment,
				backupsCountFragment
			};
		}
	}

}
