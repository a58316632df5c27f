/*
 * Deletes rows of a configurable table whose agent GUID column matches an agentGuid in the table
 * passed to PerformOperation. It builds one DELETE with an IN subquery, optionally narrowed by
 * extra filters on the subquery and on the outer delete, and attaches any caller-supplied
 * parameters.
 */
using System;

namespace Pridavex.SB.VSAInterop.MachineList
{
	public class DeleteMachinesOperator : MachineListOperator
	{
		public DeleteMachinesOperator(bool shouldSelectAll, string exceptionList)
			: base(shouldSelectAll, exceptionList)
		{
		}

		public virtual string TableToDeleteFrom { get; set; }
		public virtual string AgentGuidColumn { get { return "agentGuid"; } }

		public virtual string AdditionalWhereClauseOnSelect { get; set; }
		public virtual string AdditionalWhereClauseOnDelete { get; set; }

		public virtual System.Data.SqlClient.SqlParameter[] AdditionalSqlParameters { get; set; }

		protected override bool PerformOperation(string filteredMachineTable)
		{
			string additionalSelectWhereClause = this.AdditionalWhereClauseOnSelect;
			if (String.IsNullOrEmpty(additionalSelectWhereClause))
			{
				additionalSelectWhereClause = String.Empty;
			}
			else
			{
				// This becomes the subquery's only WHERE, so it must name columns of the passed
				// table; "online = 1" becomes " WHERE online = 1".
				additionalSelectWhereClause = " WHERE " + additionalSelectWhereClause;
			}

			string deleteOnlyTablesFilter = this.AdditionalWhereClauseOnDelete;
			if (String.IsNullOrEmpty(deleteOnlyTablesFilter))
			{
				deleteOnlyTablesFilter = String.Empty;
			}
			else
			{
				// Starts with AND because it follows the outer WHERE ... IN (...) and filters
				// TableToDeleteFrom rows.
				deleteOnlyTablesFilter = " AND " + deleteOnlyTablesFilter;
			}

			string sql = String.Format(@"
DELETE FROM {0}
WHERE {1} IN (
SELECT agentGuid
FROM {2}
{3}
)
{4}
",
	this.TableToDeleteFrom,
	this.AgentGuidColumn,
	filteredMachineTable,
	additionalSelectWhereClause,
	deleteOnlyTablesFilter);


			System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql);

			if (this.AdditionalSqlParameters != null)
			{
				// Any @names used in either extra clause must be supplied here.
				command.Parameters.AddRange(this.AdditionalSqlParameters);
			}
			DB.GenericClient.ExecuteNonQuery(command);

			return true;
		}
	}
}
