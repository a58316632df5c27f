/*
 * A SQL fragment that limits a machine listing to agents whose solmezaAgentSettings row is
 * Installed.
 */
using System;
using System.Web;

using Pridavex.SB.VSAInterop.MachineList;

namespace SOLMEZA.WebLib
{
	public class SolmezaInstalledFragment : SqlFragment
	{
		public static string SolmezaAgentSettingsAlias = "kas";
		/// <summary>
		/// Inner join, so agents without a row are dropped. For example, "m" gives INNER JOIN
		/// solmezaAgentSettings kas ON kas.agentGuid = m.agentGuid AND kas.installState =
		/// 'Installed'.
		/// </summary>
		public override string JoinClause( string baseTableAlias )
		{
			string query = String.Format( @"
					INNER JOIN
				solmezaAgentSettings {2}
					ON
						{2}.agentGuid = {0}.agentGuid
							AND
						{2}.installState = '{1}'
			", baseTableAlias, SolmezaAgentSettings.InstallState.Installed, SolmezaAgentSettingsAlias );
			
			return query;
		}

		/// <summary>
		/// Passes straight through to the base class.
		/// </summary>
		public override string WhereClause 
		{ 
			get
			{
				return base.WhereClause;
			}
			set
			{
				base.WhereClause = value;
			}
		}
	}
}
