/*
 * Writes the agents listed in the table passed to PerformOperation into a configurable table. An
 * INSERT ... SELECT adds agents that are not already present, and an UPDATE ... JOIN sets columns
 * on the rows that match. Both statements share one column list, built from parameter-bound values
 * and raw SQL expressions, and are sent as a single command. Subclasses turn either step off
 * through ShouldInsert or ShouldUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pridavex.SB.VSAInterop.MachineList
{
	public class InsertOrUpdateMachinesOperator : MachineListOperator
	{
		public InsertOrUpdateMachinesOperator(bool shouldSelectAll, string exceptionList)
			: base(shouldSelectAll, exceptionList)
		{
		}

		public virtual string TableToChange { get; set; }
		public virtual string AgentGuidColumn { get { return "agentGuid"; } }

		public virtual string AdditionalWhereClauseOnSelect { get; set; }
		protected virtual bool ShouldInsert { get { return true; } }
		protected virtual bool ShouldUpdate { get { return true; } }
		public virtual string AdditionalWhereClauseOnSelectForInsert { get; set; }
		public virtual string AdditionalWhereClauseOnSelectForUpdate { get; set; }

		public virtual string AdditionalJoinClauseOnSelectForInsert { get; set; }

		/// <summary>
		/// Raw condition placed after WHERE in the NOT IN subquery over TableToChange; it limits
		/// which existing rows count as already present.
		/// </summary>
		public virtual string DuplicateAvoidanceClause { get; set; }

		public virtual Dictionary<string, object> ColumnsToSet { get; set; }
		/// <summary>
		/// Values are SQL text that is copied verbatim into the VALUES and SET positions.
		/// </summary>
		public virtual Dictionary<string, string> ColumnsToSetViaExecution { get; set; }


		public virtual System.Data.SqlClient.SqlParameter[] AdditionalSqlParameters { get; set; }

		protected override bool PerformOperation(string filteredMachineTable)
		{
			//////////////////////////////////
			// Do additional where clauses
			//////////////////////////////////
			#region Additional Where Clauses

			string whereForInsert;
			string whereForUpdate;

			// The insert filter starts with AND because it follows the NOT IN condition, while the
			// update filter needs its own WHERE.
			if (String.IsNullOrEmpty(this.AdditionalWhereClauseOnSelect))
			{
				whereForInsert = String.IsNullOrEmpty(this.AdditionalWhereClauseOnSelectForInsert) ? String.Empty : " AND " + this.AdditionalWhereClauseOnSelectForInsert;
				whereForUpdate = String.IsNullOrEmpty(this.AdditionalWhereClauseOnSelectForUpdate) ? String.Empty : " WHERE " + this.AdditionalWhereClauseOnSelectForUpdate;
			}
			else
			{
				// The shared clause is a format string whose {0} takes a table prefix, so
				// "{0}online = 1" becomes "online = 1" here.
				whereForInsert = " AND " + String.Format(this.AdditionalWhereClauseOnSelect, String.Empty);	// Don't need to specify a table name for the animation because it _will_ be called before the JOIN
				if (!String.IsNullOrEmpty(this.AdditionalWhereClauseOnSelectForInsert))
				{
					whereForInsert += " AND " + this.AdditionalWhereClauseOnSelectForInsert;
				}

				// Here the same clause becomes "a.online = 1".
				whereForUpdate = " WHERE " + String.Format(this.AdditionalWhereClauseOnSelect, "a.");	// Specify the table name for the animation because it _might_ be called after the JOIN
				if (!String.IsNullOrEmpty(this.AdditionalWhereClauseOnSelectForUpdate))
				{
					whereForUpdate += " AND " + this.AdditionalWhereClauseOnSelectForUpdate;
				}
			}

			#endregion


			//////////////////////////////////
			// Preventing duplicates
			//////////////////////////////////
			#region Preventing duplicates

			string duplicatesPreventingWhere = this.DuplicateAvoidanceClause;
			if (String.IsNullOrEmpty(duplicatesPreventingWhere))
			{
				duplicatesPreventingWhere = String.Empty;
			}
			else
			{
				duplicatesPreventingWhere = " WHERE " + duplicatesPreventingWhere;
			}

			#endregion


			//////////////////////////////////
			// Building up the parameterized query
			//////////////////////////////////
			#region Building up the parameterized query

			List<string> paramColumns = new List<string>();
			List<string> paramValues = new List<string>();
			List<System.Data.SqlClient.SqlParameter> paramParameters = new List<System.Data.SqlClient.SqlParameter>();
			// paramColumns and paramValues stay index-aligned; the SET loop below relies on this.
			int tempIdx = 0;

			if (this.ColumnsToSet != null)
			{
				foreach (KeyValuePair<string, object> column in this.ColumnsToSet)
				{
					paramColumns.Add(column.Key);

					string paramKey = String.Format("@param{0}", tempIdx++);
					paramValues.Add(paramKey);

					System.Data.SqlClient.SqlParameter p = new System.Data.SqlClient.SqlParameter(paramKey, column.Value ?? DBNull.Value);
					paramParameters.Add(p);
				}
			}

			// Expression columns follow the literal ones, so two literals and one expression give
			// @param0, @param1, expr.
			if (this.ColumnsToSetViaExecution != null)
			{
				foreach (KeyValuePair<string, string> column in this.ColumnsToSetViaExecution)
				{
					paramColumns.Add(column.Key);
					paramValues.Add(column.Value);
				}
			}

			string insertSql = String.Empty;
			if (this.ShouldInsert)
			{
				// Set columns come first, then the agent GUID column. {2} and {4} add a comma only
				// when there are set columns, so an empty list yields ({7}) and
				// tempTable.agentGuid alone.
				insertSql = String.Format(
					@"
	INSERT {0}
								({1}{2} {7})
								(	SELECT
										{3}{4} tempTable.agentGuid
									FROM
										{5} AS tempTable {6}
									WHERE
										tempTable.agentGuid NOT IN (SELECT {7} FROM {0} {8})
										{9}
								)
							",
					this.TableToChange,
					String.Join(", ", paramColumns.ToArray()),
					paramColumns.Count > 0 ? "," : "",
					String.Join(", ", paramValues.ToArray()),
					paramValues.Count > 0 ? "," : "",
					filteredMachineTable,
					this.AdditionalJoinClauseOnSelectForInsert ?? "",

					this.AgentGuidColumn,
					duplicatesPreventingWhere,
					whereForInsert
				);
			}

			string updateSql = String.Empty;
			if (this.ShouldUpdate)
			{
				StringBuilder setClause = new StringBuilder();
				for (int i = 0; i < paramColumns.Count; i++)
				{
					if (i > 0)
						setClause.Append(",");

					setClause.Append(String.Format("{0} = {1}", paramColumns[i], paramValues[i]));
				}

				// Alias a is the target and b is the passed table; the join restricts the update
				// to agents already present in the target.
				updateSql = String.Format(
					@"
	UPDATE {0}
								SET {1}
								FROM {0} a JOIN {2} b ON a.{3} = b.agentGuid
								{4}
							",
					this.TableToChange,
					setClause.ToString(),
					filteredMachineTable,
					this.AgentGuidColumn,
					whereForUpdate
				);
			}

			string finalSql;
			// Insert runs before update in one batch, so rows just inserted are then updated with
			// the same values.
			if (this.ShouldInsert)
			{
				if (this.ShouldUpdate)
				{
					finalSql = insertSql + "; " + updateSql;
				}
				else
				{
					finalSql = insertSql;
				}
			}
			else
			{
				finalSql = updateSql;
			}

			System.Data.SqlClient.SqlCommand insertCommand = new System.Data.SqlClient.SqlCommand(finalSql);
			// Both statements reuse the same @param names, so one array serves both.
			insertCommand.Parameters.AddRange(paramParameters.ToArray());

			if (this.AdditionalSqlParameters != null)
			{
				insertCommand.Parameters.AddRange(this.AdditionalSqlParameters);
			}

			#endregion

			DB.GenericClient.ExecuteNonQuery(insertCommand);

			return true;
		}
	}
}
