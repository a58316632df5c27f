/*
 * Runs a bulk operation over a set of machines. Operate builds a tempdb table named with a fresh
 * GUID, holding the machines chosen by the pager options and narrowed by the select-all flag and
 * the exception list. It passes that table's name to the subclass's PerformOperation, then to the
 * optional callback, and drops the table in a finally block. The table name is cached in
 * m_filteredMachineTable, so every call during one Operate shares a single table, and dropping it
 * clears the field so the next Operate builds a new one.
 */
using System;
using System.Web;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Newtonsoft.Json.Linq;

namespace Pridavex.SB.VSAInterop.MachineList
{
	public abstract class MachineListOperator
	{
		private bool m_shouldSelectAll;
		private string m_exceptionList;

		public static bool GetSelectAllFromContext(HttpContext context)
		{
			return GetSelectAllFromContext(new HttpContextWrapper(context));
		}

		public static bool GetSelectAllFromContext(HttpContextBase context)
		{
			// Case-insensitive, so "TRUE" or "True" also select all; a missing field is null,
			// which never compares equal, so it yields false.
			return String.Compare(context.Request["selAllFlag"], "true", true) == 0;
		}

		public static string GetExceptionListFromContext(HttpContext context)
		{
			return GetExceptionListFromContext(new HttpContextWrapper(context));
		}

		public static string GetExceptionListFromContext(HttpContextBase context)
		{
			// A missing field falls back to a lone comma rather than null.
			return context.Request["exceptList"] ?? ",";
		}

		public MachineListOperator(bool shouldSelectAll, string exceptionList)
		{
			this.m_shouldSelectAll = shouldSelectAll;
			this.m_exceptionList = exceptionList;
		}

		public bool Operate()
		{
			try
			{
				string filteredMachineTable = GetFilteredMachineTable(GetPagerOptions());

				bool result = this.PerformOperation(filteredMachineTable);

				// The callback runs inside the try, before the finally drops the table, so it can
				// still read the table it is given.
				if (this.m_callback != null)
				{
					this.m_callback(result, filteredMachineTable);
				}

				return result;
			}
			finally
			{
				DropFilterTable();
			}
		}

		protected abstract bool PerformOperation(String filteredMachineTable);

		public delegate void PostOperationCallbackSignature(bool result, string filteredTableName);

		private PostOperationCallbackSignature m_callback;

		public PostOperationCallbackSignature PostOperationCallback
		{
			get
			{
				return m_callback;
			}
			set
			{
				m_callback = value;
			}
		}

		protected virtual void FurtherFilterTable(String filteredMachineTable)
		{
			// do nothing by default
		}

		protected virtual PagerOptions GetPagerOptions()
		{
			return PagerOptions.DefaultPagerOptions;
		}

		private string m_filteredMachineTable;

		protected String GetFilteredMachineTable(PagerOptions pagerOptions)
		{
			// Only the first call builds and filters the table; later calls return the cached name
			// and ignore their pagerOptions argument.
			if (m_filteredMachineTable == null)
			{
				m_filteredMachineTable = String.Format("tempdb.dbo.machineOperator_{0}", System.Guid.NewGuid().ToString("N"));
				FilteredTableGenerator.GenerateFilteredTable(pagerOptions, m_filteredMachineTable);
				FilteredTableGenerator.FilterBasedOnSelection(m_filteredMachineTable, this.m_shouldSelectAll, m_exceptionList);

				// The subclass hook runs after the selection filter, so it only sees the machines
				// that remain selected.
				FurtherFilterTable(m_filteredMachineTable);
			}
			return m_filteredMachineTable;
		}

		private void DropFilterTable()
		{
			if (m_filteredMachineTable != null)
			{
				FilteredTableGenerator.DropTable(m_filteredMachineTable);
				// Clearing the name lets a later Operate build a new table instead of reusing a
				// dropped one.
				m_filteredMachineTable = null;
			}
		}
	}
}
