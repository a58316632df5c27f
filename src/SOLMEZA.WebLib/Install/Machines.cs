/*
 * Lists machines with a solmezaInstallState column, added next to the OS fragment by a left join
 * on solmezaAgentSettings.
 */
using System;

using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;
using Pridavex.SB.VSAInterop.MachineList;
using static Pridavex.SB.VSAInterop.Security.FunctionAccess;

namespace SOLMEZA.WebLib.Install
{
	/// <summary>
	///		Handle listing of machines and installation state
	///	 </summary>
	public class Machines : MachineListHandler
	{
		protected override TabId TabId { get { return TabId.Backup;} }
		protected override FunctionId FunctionId { get { return FunctionId.Backup_Install_Remove; } }

		protected override MachineListing Listing
		{
			get
			{
				// The LEFT OUTER JOIN keeps agents with no settings row, and the CASE reports them
				// as Uninstalled. This matches SolmezaAgentSettings.Update, which deletes the row
				// rather than storing Uninstalled.
				return new MachineListing()
				{
					SqlFragments =
					{
						new MachineListing.OSSqlFragment(),
						new SqlFragment()
						{
							SelectClause = String.Format(
								@" 
									CASE
									WHEN kas.agentGuid IS NULL THEN '{0}'
									ELSE kas.installState END
									AS solmezaInstallState", SolmezaAgentSettings.InstallState.Uninstalled ),
							
							JoinClauseBuilder = ( string baseTableAlias ) =>
							{
								// The alias kas must match the one used in SelectClause above.
								return string.Format( @" LEFT OUTER JOIN solmezaAgentSettings AS kas
									ON {0}.agentGuid = kas.agentGuid", baseTableAlias );}
								
							}
					}
				};
			}
		}
	}
}
