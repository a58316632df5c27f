using System;
using System.Linq;
using Valtania.DB.SQL;

namespace Pridavex.SB.VSAInterop.MachineList
{
	// People who use VSAInterop can use this object to build an SQL query for a machine listing.
	// In many cases you can use this class to consume one or more new fragments of SQL.  You can reuse it without addition or you can reuse
	// it and subclass it by inheriting this class and adding more lovely goodness such as new SelectClauses, JoinClauses, WhereClauses, Orders and Params.
	public class SqlFragment
	{
		// This class is a fragment of SQL containing the SELECT, JOIN, WHERE, ORDERBY and parameters that are needed 
		// to return a subset of an agent's data.

		public SqlFragment()
		{
			// Text members start empty rather than null, so a fragment that sets only some of them
			// still yields empty strings. BaseTableAlias, LimitRowsPerAgent and
			// LimitRowsPerAgentPartitionOrder are not set here and stay null.
			this.SelectClause = "";
			this.BaseTableName = "";
			// The default builder ignores the alias it is given and adds no join.
			this.JoinClauseBuilder = s => "";
			this.WhereClause = "";
			// An empty array, not null, means this fragment adds no ordering.
			this.OrderBy = new String[0];
			this.Params = new SQLParams();
		}

		// We return data based on any other information and that MAY include data that is not currently selected and therefore we have to choose
		// a base table and a table and/or where clause constraint to filter the list 
		// to just those machines that the user currently wants on their platter/view/page.
		// This table sets the base table name, think of it like the users table in:
		// SELECT foo 
		// FROM users
		// JOIN user ON userid = 1
		// WHERE ...
		// You only have to set the base table name for ONE fragment.  If base table name is not set
		// then we don't know which is the base table to filter from, so sit yourself down and set it only ONE time.
		public virtual string BaseTableName { get; set; }

		// This table is the alias name for the base table, we need this for easy JOINS.  Think of u in this example
		// SELECT foo 
		// FROM users AS u
		// JOIN alarm ON userid = u.userid
		// WHERE ...
		// You only have to set the base table alias for ONE fragment.  If base table alias is not set
		// then we don't know which is the alias for the base table to filter from, so sit yourself down and set it only ONE time.
		public virtual string BaseTableAlias { get; set; }

		// This is the select clause for this fragment
		public virtual string SelectClause { get; set; }

		// This is the join clause for this fragment
		public virtual string JoinClause(string baseTableAlias)
		{
			// The alias is supplied at call time, so the join text is built against whatever alias
			// the caller passes. If the builder was set to null, this call throws
			// NullReferenceException.
			return this.JoinClauseBuilder(baseTableAlias);
		}

		/// <summary>
		/// Takes the base table alias and returns the JOIN text. For example, given "u" it might
		/// return "JOIN alarm ON userid = u.userid".
		/// </summary>
		public Converter<String, String> JoinClauseBuilder { get; set; }

		// This is the where clause for this fragment
		public virtual string WhereClause { get; set; }

		// This is the order by clause or array of order by clauses that should be used for thsi fragment
		public virtual string[] OrderBy { get; set; }

		// This is alist of parameters that will get cross built into an SqlCommand and can be used by the fragements used in this query
		public virtual SQLParams Params { get; set; }

		// If we want to filter and return a subset of a user's or group's data then we can just have this fragment limit the rows per agent
		public virtual int? LimitRowsPerAgent { get; set; }

		// We also may need to add an ORDER BY to the partition used for the LimitRowsPerAgent
		public virtual string LimitRowsPerAgentPartitionOrder { get; set; }
	}
}
