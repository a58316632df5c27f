/*
 * Configures a machine listing for the backup schedule view by setting the SQL fragments used by
 * the MachineListing base. The pager gets only the standard and Solmeza-installed fragments. The
 * full listing adds OS, next backup run time and a custom fragment joining each agent's profile,
 * backup progress and file selection, and attaches recurrence data per row through the
 * next-run-time fragment's mixin.
 */
using System.Web;
using System.Collections.Generic;

using Pridavex.SB.VSAInterop.MachineList;

namespace SOLMEZA.WebLib.Schedule
{
	public class SchedulerList : MachineListing
	{
		public SchedulerList()
		{
			// if needed, add cdpEnabled column to solmezaAgentSettings
			SolmezaAgentSettings.CreateCDPEnabledColumnIfNecessary();

			PagerSqlFragments
				= new List<SqlFragment> { new StandardSqlFragment(), new SolmezaInstalledFragment() };

			// specify explicit SqlFragments
			// include columns and joins to get associated profile, backup start/progress, file selections for each agent
			NextRunTimeFragment nextRunTimeFragment = new NextRunTimeFragment(NextRunTimeFragment.EventType.Backup);

			// The custom select reads cdpEnabled through the installed fragment's alias, so it
			// relies on SolmezaInstalledFragment being in this list and on the column check above;
			// profile and file-selection joins skip deleted rows, and the progress join takes only
			// Backup jobs.
			SqlFragments
				= new List<SqlFragment>
				{
					new StandardSqlFragment(),
					new SolmezaInstalledFragment(),
					new OSSqlFragment(),
					nextRunTimeFragment,
					new SqlFragment
					{
						SelectClause = string.Format
						(@"
						p.guid AS profileGuid,
						p.name AS profileName,
						fs.guid AS fileSelectionGuid,
						kp.startTime as backupStartTime,
						kp.lastUpdated as backupLastUpdated,
						{0}.cdpEnabled
					", SolmezaInstalledFragment.SolmezaAgentSettingsAlias),
						JoinClauseBuilder = (string baseTableAlias) => string.Format
						(@"		LEFT OUTER JOIN
												solmezaProfileAssignment kpa
													ON {0}.agentGuid = kpa.agentGuid
													LEFT OUTER JOIN
												solmezaProfile p
													ON p.guid = kpa.profileGuid AND p.isDeleted = 0
													LEFT OUTER JOIN
												solmezaProgress kp
													ON kp.agentGuid = {0}.agentGuid AND kp.jobType = 'Backup'
													LEFT OUTER JOIN
												solmezaFileSelection fs
													ON {0}.agentGuid = fs.agentGuid AND fs.isDeleted = 0
												", baseTableAlias)
					}
				};

			// The handler comes from the same NextRunTimeFragment instance placed in SqlFragments.
			MixinRow += nextRunTimeFragment.AddRecurrenceMixin;
		}
	}
}
