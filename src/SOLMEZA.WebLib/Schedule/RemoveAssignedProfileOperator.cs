/*
 * Removes assigned profiles from the selected machines by deleting their solmezaProfileAssignment
 * rows through the DeleteMachinesOperator base, which receives the select-all flag and exception
 * list. FurtherFilterTable narrows the filtered machine table with MachChecksFilter, and the
 * post-operation callback then adds config log entries for the machines in that table, naming the
 * logged-in admin.
 */
using System;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.Utility.Globalization;

namespace SOLMEZA.WebLib.Schedule
{
	public class RemoveAssignedProfileOperator : DeleteMachinesOperator
	{
		public RemoveAssignedProfileOperator( bool shouldSelectAll, string exceptionList )
			: base( shouldSelectAll, exceptionList )
		{
			this.PostOperationCallback = LogProfileRemoval;
		}

		protected override void FurtherFilterTable( string filteredMachineTable )
		{
			MachChecksFilter.FilterMachinesThatArentInstalled( filteredMachineTable, false );
		}

		#region DeleteMachinesOperator

		public override string TableToDeleteFrom {
		    get { return "solmezaProfileAssignment"; }
		}

		#endregion

		private void LogProfileRemoval(bool result, string filteredMachineTable)
		{
			string adminName = AdminInfo.GetLoggedInAdminInfo().Name;
			string entry = Xlate.Format(
				"Admin {0} removed the assigned profile from this machine.",
				adminName
			);
			Pridavex.SB.VSAInterop.Log.ConfigLog.AddEntriesFromFilteredTable(
				entry,
				DateTime.Now,
				filteredMachineTable
			);
		}
	}
}
