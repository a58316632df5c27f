using Valtania.DB.SQL;

namespace Pridavex.SB.VSAInterop.Scheduler
{
	public static partial class HermesScheduler
	{
		/// <summary>
		/// Removes the Hermes schedules whose orgCalendarSchedule ids the given SELECT returns.
		/// </summary>
		public static void RemoveFromHermes(string selectOrgCalendarScheduleIdsSql, SQLParams sqlParams)
		{
			// The SELECT is pasted into both DELETEs, so sqlParams must supply all of its
			// parameters. Hermes.Event rows are deleted before the orgCalendarSchedule rows they
			// refer to.
			string ids = "(" + selectOrgCalendarScheduleIdsSql + ")";
			SQLClientExecute.NonQueryOperation(
				"DELETE FROM Hermes.Event WHERE orgCalendarScheduleId IN " + ids + "; DELETE FROM orgCalendarSchedule WHERE id IN " + ids,
				sqlParams);
		}
	}
}
