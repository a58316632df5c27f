/*
 * Removes file selection settings from the selected machines by setting isDeleted to 1 on their
 * solmezaFileSelection rows through the UpdateMachinesOperator base, rather than deleting those
 * rows. FurtherFilterTable narrows the machine table with MachChecksFilter. Afterwards,
 * LogFileSelectionRemoval logs the change for the machines in the filtered table and has
 * FileSelection delete its JSON files and rows.
 */
using System;
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.Utility.Globalization;
using Pridavex.SB.VSAInterop.Admin;
using SOLMEZA.WebLib.Object;

namespace SOLMEZA.WebLib.Schedule
{
	public class RemoveFileSelectionOperator : UpdateMachinesOperator
    {
		public RemoveFileSelectionOperator( bool shouldSelectAll, string exceptionList )
			: base( shouldSelectAll, exceptionList )
		{
			this.PostOperationCallback = LogFileSelectionRemoval;
		}

		#region MachineListOperator

		public override string TableToChange {
		    get { return "solmezaFileSelection"; }
		}

		public override Dictionary<string, object> ColumnsToSet {
			// Builds a fresh dictionary on each read, and its single entry flags the rows instead
			// of removing them.
			get { return new Dictionary<string, object> { { "isDeleted", 1 } }; }
		}

		#endregion

		private void LogFileSelectionRemoval(bool result, string filteredMachineTable)
		{
			string adminName = AdminInfo.GetLoggedInAdminInfo().Name;
			string entry = Xlate.Format(
				"Admin {0} removed the assigned file selection settings from this machine.",
				adminName
			);
			Pridavex.SB.VSAInterop.Log.ConfigLog.AddEntriesFromFilteredTable(
				entry,
				DateTime.Now,
				filteredMachineTable
			);

			FileSelection.DeleteFileSelectionJsonFiles();
			FileSelection.DeleteFileSelectionRows();
		}

		protected override void FurtherFilterTable( string filteredMachineTable )
		{
			MachChecksFilter.FilterMachinesThatArentInstalled( filteredMachineTable, false );
		}
	}
}
