/*
 * Builds JSON for a paged machine list. T-SQL is assembled from SqlFragment objects (columns,
 * joins, where clauses, order-bys, parameters and an optional per-agent row limit), and every row
 * is restricted to machines in a tempdb filter table that is created lazily. Each result row
 * becomes a JSON object and passes through the row mixins, which can add fields or drop the row;
 * the aggregate mixins then run over the whole result. GetMachineListJson returns one page of
 * rows, and GetPagerJson returns one header per page. Both entry points drop the filter table in a
 * finally block, so an instance holds at most one table at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Web;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using Valtania;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Web;

namespace Pridavex.SB.VSAInterop.MachineList
{
	public class MachineListing
	{

		/// <summary>
		/// Reads the displayName and agentGuidStr columns that StandardSqlFragment selects and
		/// builds the icon from the same row and the shared request cache. It returns true, so it
		/// never drops a row.
		/// </summary>
		public static bool StandardMixin(JObject data, DataRow row, Dictionary<string, object> requestCache)
		{
			data["name"] = new JValue(Convert.ToString(row["displayName"]));
			data["agentGuid"] = new JValue(Convert.ToString(row["agentGuidStr"]));
			data["icon"] = new JValue(AgentStatusIcon.BuildIcon(row, requestCache));
			return true;
		}

		// Standard SqlFragment object.  You can create your own class that derives from SqlFragment that adds more information
		// Or you can use a different child of SqlFragment and set the properties
		// See class below for an example
		public class StandardSqlFragment : SqlFragment
		{

			public StandardSqlFragment()
				: base()
			{
				// Of the two fragments defined here, only this one sets a base table and alias;
				// BuildQueryPartsFromFragments throws when no fragment in its list provides them.
				this.BaseTableName = "users";
				this.BaseTableAlias = "u";

				// ISNULL gives nullable label columns fixed defaults, so those JSON fields are
				// never null.
				this.SelectClause = @"	aLbl.agentGuidStr,
								aLbl.displayName,
								aLbl.timezoneOffset,
								ISNULL(aLbl.showToolTip, 0) AS showToolTip,
								ISNULL(aLbl.toolTipNotes, '') AS toolTipNotes,
								ISNULL(aLbl.online, 199) AS online, 
								aLbl.transitionTime,
								ISNULL(aLbl.currentLogin, '') AS currentLogin";

				// The builder receives the alias chosen in BuildQueryPartsFromFragments. The aLbl
				// alias must stay, because GetPagerJson and GetMachineFinderForDynamicRowCount
				// look for " aLbl" in the from clause and read aLbl columns.
				this.JoinClauseBuilder = baseTableAlias =>
					String.Format(@"INNER JOIN vAgentLabel aLbl
									ON {0}.agentGuid = aLbl.agentGuid", baseTableAlias);

				this.OrderBy = new String[] { "displayName" };

			}
		}

		// An example of what to do for Agent specific things
		// Many of the infrequent, but important in your product, 
		// agent things will probably get consumed by an SqlFragment
		// object like this.
		public class OSSqlFragment : SqlFragment
		{

			public OSSqlFragment()
				: base()
			{

				// No base table is set here, so this fragment has to be combined with one that
				// sets it, such as StandardSqlFragment.
				this.SelectClause = @"ISNULL(ip.osInfo, '') AS osInfo, ISNULL(ip.osType, '') AS osType";

				// An inner join, so machines with no userIpInfo row are left out of the result.
				this.JoinClauseBuilder = baseTableAlias =>
					String.Format(@"INNER JOIN userIpInfo ip 
									ON {0}.agentGuid = ip.agentGuid", baseTableAlias);

			}

		}


		// A delegate for the mixin
		public delegate bool Mixin(JObject data, DataRow row, Dictionary<string, Object> requestCache);
		
		// The mixins applied to each row
		private Mixin mMixin;

		// Add the standard fragments and the standard mixin
		public MachineListing()
		{
			// With only the standard fragment and an empty PagerSqlFragments list, AddMachines
			// takes the constant-row-count path.
			SqlFragments = new List<SqlFragment>() { 
				new StandardSqlFragment(),
			};
			// Multiplies the pager window: the page size and start row are counted in machines and
			// become row counts.
			RowsPerMachine = 1;
			ShowLastPageWhenPastTheEnd = true;
			PagerSqlFragments = new List<SqlFragment>();

			// Add the standard mixin
			this.mMixin += StandardMixin;
		}

		public virtual List<SqlFragment> SqlFragments { get; set; }

		public virtual int RowsPerMachine { get; set; }

		public virtual bool ShowLastPageWhenPastTheEnd { get; set; }

		// You can specify a different group of fragments to use
		// for the initial query
		public virtual List<SqlFragment> PagerSqlFragments { get; set; }

		// Enables the selection of mixin methods by the user through the use of the MixinRow event
		public event Mixin MixinRow
		{
			add
			{
				this.mMixin += value;
			}
			remove
			{
				this.mMixin -= value;
			}
		}

		/// <summary>
		/// Uses &amp;= rather than a short-circuit, so every mixin runs even after one returns
		/// false; the row is kept only if all of them return true. GetInvocationList needs a
		/// non-null delegate, so callers check mMixin first, as ReadDataFromTable does.
		/// </summary>
		protected internal bool ApplyRowMixins(JObject data, DataRow row, Dictionary<string, Object> requestCache)
		{
			bool keepRow = true;
			foreach (Mixin mixin in this.mMixin.GetInvocationList())
			{
				keepRow &= mixin(data, row, requestCache);
			}
			return keepRow;
		}

		// A Delegate for the aggregate mixin
		public delegate void MixinAggregateDelegate(JObject data, string filteredTableName, Dictionary<string, Object> requestCache);

		// The mixins applied to the whole result
		private MixinAggregateDelegate mMixinAggregate;

		// Enables the selection of mixin methods by the user through the use of the MixinAggregate event
		public event MixinAggregateDelegate MixinAggregate
		{
			add
			{
				this.mMixinAggregate += value;
			}
			remove
			{
				this.mMixinAggregate -= value;
			}
		}

		protected internal void ApplyAggregateMixins(JObject data, string filteredTableName, Dictionary<string, Object> requestCache)
		{
			// With no subscribers the delegate is null and nothing runs; otherwise each subscriber
			// runs in subscription order on the same root object.
			if (this.mMixinAggregate != null)
			{
				this.mMixinAggregate(data, filteredTableName, requestCache);
			}
		}

		public string GetMachineListJson()
		{
			try
			{
				PagerOptions pagerOpts = GetPagerOptions();
				// Example: RowsPerMachine 3, RowsPerPage 20 and StartRow 40 become a window of 60
				// rows starting at row 120.
				pagerOpts.RowsPerPage *= this.RowsPerMachine;
				pagerOpts.StartRow *= this.RowsPerMachine;

				JObject rootJSON = new JObject();

				this.AddMachines(pagerOpts, rootJSON);

				return rootJSON.ToString();
			}
			finally
			{
				// AddMachines creates the filter table through the query builders, so it is
				// dropped here even when a query or mixin throws.
				DropFilterTable();
			}
		}

		public string GetPagerJson()
		{
			try
			{
				// Uses the same scaling as GetMachineListJson, so the pages here line up with the
				// row pages that call returns.
				PagerOptions pagerOpts = GetPagerOptions();
				pagerOpts.RowsPerPage *= this.RowsPerMachine;
				pagerOpts.StartRow *= this.RowsPerMachine;

				SQLParams queryParams;
				string fromClause, orderBy;

				this.BuildPagerQueryParts(pagerOpts, out queryParams, out fromClause, out orderBy);

				// The query below selects aLbl columns. The check is purely textual: it looks for
				// " aLbl" in the from clause.
				if (fromClause.IndexOf(" aLbl") < 0)
					throw new ArgumentException("Pager does not join to vAgentLabel as aLbl");

				string query = String.Format(@"SELECT
														aLbl.agentGuidStr, aLbl.displayName
													FROM
														{0}
													ORDER BY
														{1}", fromClause, orderBy);

				JObject rootJSON = new JObject();
				JArray machinesJSON = new JArray();
				JObject lastRowJSON = null;

				int rowNumber = 0;
				SQLClientExecute.ReaderOperation(query, queryParams, row =>
				{
					// Only the first row of each page produces a header; the other rows are only
					// counted. Example: RowsPerPage 10 and 25 rows give headers at rows 0, 10 and
					// 20, with pageEndIndex 9, 19 and 24.
					if (rowNumber % pagerOpts.RowsPerPage == 0)
					{
						JObject rowJson = new JObject();
						rowJson["limitedName"] = rowJson["name"] = Convert.ToString(row["displayName"]);
						rowJson["agentGuid"] = Convert.ToString(row["agentGuidStr"]);
						rowJson["headerForPage"] = (rowNumber / pagerOpts.RowsPerPage);
						rowJson["pageStartIndex"] = rowNumber;
						// A page's end index is only known once the next page starts, so it is
						// filled in on the previous header.
						if (lastRowJSON != null)
						{
							lastRowJSON["pageEndIndex"] = (rowNumber - 1);
						}
						machinesJSON.Add(rowJson);
						lastRowJSON = rowJson;
					}
					rowNumber++;
				});

				// Closes the last page; it stays null when the query returned no rows.
				if (lastRowJSON != null)
				{
					lastRowJSON["pageEndIndex"] = (rowNumber - 1);
				}

				rootJSON["machines"] = machinesJSON;

				JObject metaJSON = new JObject();
				metaJSON["startIndex"] = 0;
				// Converts rows back to machines. With no rows and RowsPerMachine 1, endIndex is
				// -1 and count is 0.
				metaJSON["endIndex"] = (rowNumber - 1) / this.RowsPerMachine;
				metaJSON["count"] = rowNumber / this.RowsPerMachine;
				// Dividing undoes the multiplication above, giving back the unscaled start row.
				metaJSON["pageIndexFromSession"] = (pagerOpts.StartRow / this.RowsPerMachine);
				metaJSON["outputHeadersOnly"] = true;
				metaJSON["sessionId"] = this.VSASessionId;
				metaJSON["machineIdFilter"] = pagerOpts.MachineFilter;
				metaJSON["activeViewId"] = pagerOpts.ActiveViewId;
				rootJSON["meta"] = metaJSON;

				return rootJSON.ToString();
			}
			finally
			{
				DropFilterTable();
			}
		}

		// Helper to allow user to get paging options from a different source
		protected virtual PagerOptions GetPagerOptions()
		{
			return PagerOptions.DefaultPagerOptions;
		}

		protected void AddMachines(
			PagerOptions pagerOptions,
			JObject rootJSON)
		{
			JObject metaJSON = new JObject();
			metaJSON["startIndex"] = pagerOptions.StartRow;
			metaJSON["countOnNormalPage"] = pagerOptions.RowsPerPage;
			metaJSON["outputHeadersOnly"] = false;
			metaJSON["sessionId"] = this.VSASessionId;
			metaJSON["machineIdFilter"] = pagerOptions.MachineFilter;
			metaJSON["activeViewId"] = pagerOptions.ActiveViewId;
			rootJSON["meta"] = metaJSON;

			// We let the user fill up this Dictionary with data while we process each row.  We send it to the Mixins so they can read out, but not necessarily
			// use that data.
			Dictionary<string, object> requestCache = new Dictionary<string, object>();

			// Determine if we can use constant row count or not, that is the number of rows for each machine is always the same
			if (this.PagerSqlFragments == null || this.PagerSqlFragments.Count == 0)
			{
				// ROW_NUMBER starts at 1 and BETWEEN includes both ends, so StartRow 40 with
				// RowsPerPage 20 selects rows 41 to 60.
				SQLParams queryParams = new SQLParams() { {"startRow", pagerOptions.StartRow + 1}, {"endRow", pagerOptions.StartRow + pagerOptions.RowsPerPage} };
				string query = GetMachinesWithConstantRowCount(pagerOptions, queryParams);

				DataTable dt = SQLClientExecute.FillOperation(query, queryParams);

				// Here count is the number of rows returned, not machines, so it is smaller than
				// the window on the last page.
				metaJSON["endIndex"] = pagerOptions.StartRow + dt.Rows.Count;
				metaJSON["count"] = dt.Rows.Count;
				metaJSON["rowPerMachine"] = this.RowsPerMachine;

				this.ReadDataFromTable(rootJSON, dt, requestCache);
			}
			else
			{
				// We need to use a dynamic row per machine count so we have to use a different sql generation methodology
				SQLParams queryParams = new SQLParams() { {"startRow", pagerOptions.StartRow + 1}, {"endRow", pagerOptions.StartRow + pagerOptions.RowsPerPage} };
				// Two queries. The first uses the pager fragments to number machines (one row per
				// agent) and keeps the agent guids in the requested window. The second fetches
				// every row for those agents with SqlFragments, with no row-number window, so a
				// machine can contribute any number of rows.
				string query = GetMachineFinderForDynamicRowCount(pagerOptions, queryParams);
				List<string> agentGuids = new List<string>();

				DataTable dt = SQLClientExecute.FillOperation(query, queryParams);

				foreach (var row in dt.Rows)
				{
					agentGuids.Add(Convert.ToString(((DataRow)row)["agentGuidStr"]));
				}

				// The same queryParams object receives the second query's parameters, so startRow
				// and endRow are also sent to a query that does not use them.
				query = GetMachinesWithDynamicRowCount(pagerOptions, queryParams, agentGuids);
				dt = SQLClientExecute.FillOperation(query, queryParams);

				metaJSON["endIndex"] = pagerOptions.StartRow + dt.Rows.Count;
				metaJSON["count"] = dt.Rows.Count;
				metaJSON["rowPerMachine"] = "Variable";

				this.ReadDataFromTable(rootJSON, dt, requestCache);
			}

			// Runs after the machines array is filled and while the filter table still exists; the
			// caller's finally drops it afterwards.
			this.ApplyAggregateMixins(rootJSON, m_filteredMachineTable, requestCache);
		}

		[Conditional("DEBUG")]
		private void AddSqlToMeta(JObject metaJSON, string query)
		{
			// The Conditional attribute removes calls to this method from builds without DEBUG,
			// and even then the SQL is added only when the request has a showSql field. Line
			// breaks and tabs become spaces so the query fits on one line.
			if (HttpContextProvider.Context != null && HttpContextProvider.Context.Request["showSql"] != null)
			{
				metaJSON["sql"] = query.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
			}
		}

		// Main workhorse for machine querying with dynamic row count
		protected string GetMachinesWithDynamicRowCount(
			PagerOptions pagerOptions,
			SQLParams queryParams, 
			List<string> agentGuidsInPage)
		{

			// Initialize the query pieces
			string selectClauses;
			// Note the out order: tableName receives the from, join and where clauses, and
			// whereClause receives only the per-agent limit (" rn <= N "). The outer WHERE
			// therefore filters rn on the CTE result, and is left off when no fragment sets a
			// limit.
			SQLParams tempParams;
			string tableName, whereClause, orderBy, limitRowsPerAgentPartitionOrder;

			// Perform the query build
			this.BuildQueryPartsFromFragments(this.SqlFragments, pagerOptions, agentGuidsInPage, out selectClauses, out tempParams, out tableName, out orderBy, out whereClause, out limitRowsPerAgentPartitionOrder);

			// Build the query string we will actually use
			string retVal = String.Format(@"WITH data AS (
											SELECT {3} {0}
											FROM {1}
										)
										SELECT *
										FROM data
										{4} {5}
										ORDER BY {2}", selectClauses, tableName, orderBy, limitRowsPerAgentPartitionOrder, whereClause == "" ? "" : " WHERE ", whereClause);

			// Put the Params together
			queryParams.AddAll(tempParams);
			return retVal;
		}

		// Finds the machines of the requested page when the row count per machine is dynamic
		protected string GetMachineFinderForDynamicRowCount(
			PagerOptions pagerOptions,
			SQLParams queryParams
			)
		{

			// Initialize the query pieces
			SQLParams tempParams;
			// Only agentGuidStr and the row number are selected, so the pager fragments only shape
			// the joins, filters and order that decide which machines fall in the window.
			string tableName, orderBy;
			this.BuildPagerQueryParts(pagerOptions, out tempParams, out tableName, out orderBy);

			if (tableName.IndexOf(" aLbl") < 0)
				throw new ArgumentException("Pager does not join to vAgentLabel as aLbl");

			// Build the query string we will actually use
			string retVal = String.Format(@"
					WITH OrderedData AS
					(
						SELECT	aLbl.agentGuidStr,
								ROW_NUMBER() OVER (ORDER BY {0}) AS 'RowNumber'
						FROM {1}
					) 
					SELECT * 
					FROM OrderedData
					WHERE RowNumber BETWEEN @startRow AND @endRow", orderBy, tableName);

			// Put the Params together
			queryParams.AddAll(tempParams);
			return retVal;
		}

		// Main workhorse for machine querying and pagination with constant row count
		protected string GetMachinesWithConstantRowCount(
			PagerOptions pagerOptions,
			SQLParams queryParams)
		{

			// Initialize the query pieces
			string selectClauses;
			SQLParams tempParams;
			// Rows are numbered across the whole joined set, so the BETWEEN window counts rows
			// rather than machines, which is why RowsPerMachine scales it. Placeholder {3} puts
			// the partition column, with its trailing comma, before ROW_NUMBER, and {4}{5} append
			// "AND rn <= N" so the per-agent limit applies together with the window.
			string tableName, whereClause, orderBy, limitRowsPerAgentPartitionOrder;

			// Perform the query build
			this.BuildQueryParts(pagerOptions, out selectClauses, out tempParams, out tableName, out orderBy, out whereClause, out limitRowsPerAgentPartitionOrder);

			// Build the query string we will actually use
			string retVal = String.Format(@"
					WITH OrderedData AS
					(
						SELECT	{0}, {3}
								ROW_NUMBER() OVER (ORDER BY {1}) AS 'RowNumber'
						FROM {2}
					)
					SELECT * 
					FROM OrderedData
					WHERE RowNumber BETWEEN @startRow AND @endRow {4} {5}", selectClauses, orderBy, tableName, limitRowsPerAgentPartitionOrder, String.IsNullOrEmpty(whereClause) ? "" : " AND", whereClause);

			// Put the Params together
			queryParams.AddAll(tempParams);
			return retVal;
		}

		// Construct Sql Query T SQL Fragments for pagers
		protected void BuildQueryParts(PagerOptions pagerOptions, out string selectClause, out SQLParams sqlParameters, out string fromJoinAndWhereClauses, out string orderBy, out string limitRowsPerAgentWhereClause, out string limitRowsPerAgentPartitionOrder)
		{
			// No agent guid list is passed, so the only machine restriction is the filter table.
			this.BuildQueryPartsFromFragments(this.SqlFragments, pagerOptions, null, out selectClause, out sqlParameters, out fromJoinAndWhereClauses, out orderBy, out limitRowsPerAgentWhereClause, out limitRowsPerAgentPartitionOrder);
		}

		// Construct Sql Query T SQL Fragments for pagers
		// If this function is overridden, it should return only the machine list; i.e., one row per agent guid
		protected void BuildPagerQueryParts(PagerOptions pagerOptions, out SQLParams sqlParameters, out string fromJoinAndWhereClauses, out string orderBy)
		{
			List<SqlFragment> fragments;
			// Without pager fragments the page is numbered over the full fragment query. If
			// SqlFragments return several rows per agent, the pager then counts rows, not
			// machines.
			if (this.PagerSqlFragments == null || this.PagerSqlFragments.Count == 0)
			{
				fragments = this.SqlFragments;
			}
			else
			{
				fragments = this.PagerSqlFragments;
			}

			string selectClause, limitRowsPerAgentWhereClause, limitRowsPerAgentPartitionOrder;

			this.BuildQueryPartsFromFragments(fragments, pagerOptions, null, out  selectClause, out  sqlParameters, out  fromJoinAndWhereClauses, out  orderBy, out  limitRowsPerAgentWhereClause, out  limitRowsPerAgentPartitionOrder);
		}

		// Construct Sql Query T SQL Fragments for pagers with subselect filter
		protected void BuildQueryPartsFromFragments(List<SqlFragment> sqlFragments, PagerOptions pagerOptions, List<string> agentGuidsInPage, out string selectClause, out SQLParams sqlParameters, out string fromJoinAndWhereClauses, out string orderBy, out string limitRowsPerAgentWhereClause, out string limitRowsPerAgentPartitionOrder)
		{
			// The first fragment with both a table name and an alias supplies the base table; the
			// base table settings of later fragments are ignored.
			string baseTableName = null;
			string baseTableAlias = null;

			SQLParams ourParameters = new SQLParams();

			foreach (SqlFragment frag in sqlFragments)
			{
				if (!String.IsNullOrEmpty(frag.BaseTableName) && !String.IsNullOrEmpty(frag.BaseTableAlias))
				{
					baseTableName = frag.BaseTableName;
					baseTableAlias = frag.BaseTableAlias;
					break;
				}
			}

			if (String.IsNullOrEmpty(baseTableName) || String.IsNullOrEmpty(baseTableAlias))
			{
				throw new ArgumentException("Invalid Mixins as no baseTableName or baseTableAlias is defined");
			}

			List<string> selectClauses = new List<string>();
			List<string> baseJoinClauses = new List<string>();
			List<string> whereClauses = new List<string>();
			List<string> orderBys = new List<string>();

			limitRowsPerAgentWhereClause = "";
			limitRowsPerAgentPartitionOrder = "";

			foreach (SqlFragment frag in sqlFragments)
			{
				frag.BaseTableAlias = baseTableAlias;

				// Select pieces are later joined with ", ", so a leading or trailing comma would
				// leave an empty column between them.
				string sclause = frag.SelectClause ?? String.Empty;
				Valtania.Diagnostics.Contract
					.Assert(!sclause.TrimStart().StartsWith(","), "Select Clause should not start with a comma!", sclause);
				Valtania.Diagnostics.Contract
					.Assert(!sclause.TrimEnd().EndsWith(","), "Select Clause should not end with a comma!", sclause);

				// Merged by key, first value wins: a later fragment with the same parameter name
				// cannot override an earlier one.
				foreach (var kvp in frag.Params)
				{
					if (!ourParameters.ContainsKey(kvp.Key))
					{
						ourParameters.Add(kvp);
					}
				}

				string foclause = frag.JoinClause(baseTableAlias) ?? String.Empty;

				// Join pieces are placed with spaces right after "base AS alias", so each has to
				// start with a join keyword or a comma to make valid SQL.
				Valtania.Diagnostics.Contract
					.Assert(foclause == String.Empty
						|| foclause.TrimStart().ToLower().StartsWith("inner")
						|| foclause.TrimStart().ToLower().StartsWith("outer")
						|| foclause.TrimStart().ToLower().StartsWith("left")
						|| foclause.TrimStart().ToLower().StartsWith("right")
						|| foclause.TrimStart().ToLower().StartsWith("full")
						|| foclause.TrimStart().ToLower().StartsWith("cross")
						|| foclause.TrimStart().ToLower().StartsWith(","),
						"Join Clause should start with a type of join!",
						foclause);

				Valtania.Diagnostics.Contract
					.Assert(!foclause.TrimEnd().EndsWith(","), "Join Clause should not end with a comma!", foclause);
				Valtania.Diagnostics.Contract
					.Assert(!foclause.TrimEnd().ToLower().EndsWith("join"), "Join Clause should not end with a JOIN!", foclause);

				// Where pieces are joined with " AND ", so a leading or trailing AND or OR would
				// leave two operators next to each other.
				string foWhereClause = frag.WhereClause ?? String.Empty;

				Valtania.Diagnostics.Contract
					.Assert(!foWhereClause.TrimStart().ToLower().StartsWith("and"), "Where Clause should not start with an AND!", foWhereClause);
				Valtania.Diagnostics.Contract
					.Assert(!foWhereClause.TrimStart().ToLower().StartsWith("or"), "Where Clause should not start with an or!", foWhereClause);
				Valtania.Diagnostics.Contract
					.Assert(!foWhereClause.TrimEnd().ToLower().EndsWith("and"), "Where Clause should not end with an AND!", foWhereClause);
				Valtania.Diagnostics.Contract
					.Assert(!foWhereClause.TrimEnd().ToLower().EndsWith("or"), "Where Clause should not end with an OR!", foWhereClause);
					
				if (sclause != String.Empty)
				{
					selectClauses.Add(sclause);
				}
				if (foclause != String.Empty)
				{
					baseJoinClauses.Add(foclause);
				}
				if (foWhereClause != String.Empty)
				{
					whereClauses.Add(foWhereClause);
				}
				// allow NULL orderBys without error
				foreach (var orderByClause in frag.OrderBy ?? new String[0])
				{
					if (!orderBys.Contains(orderByClause))
						orderBys.Add(orderByClause);
				}

				if (frag.LimitRowsPerAgent.HasValue)
				{
					Valtania.Diagnostics.Contract
						.Assert(String.IsNullOrEmpty(limitRowsPerAgentWhereClause), "Two SqlFragments specified a limit of rows per agent");
					// Example: LimitRowsPerAgent 3 with partition order "x DESC" gives " rn <= 3 "
					// and " ROW_NUMBER() OVER (PARTITION BY u.agentguid  ORDER BY x DESC ) AS rn,
					// ". The trailing comma lets the result sit before the other select columns.
					limitRowsPerAgentWhereClause = String.Format(" rn <= {0} ", frag.LimitRowsPerAgent.Value);
					string partitionOrderBy = "";
					if (!String.IsNullOrEmpty(frag.LimitRowsPerAgentPartitionOrder))
					{
						Valtania.Diagnostics.Contract
							.Assert(frag.LimitRowsPerAgentPartitionOrder.ToUpperInvariant().IndexOf("ORDER BY") == -1, "Partition Order By should not include the ORDER BY phrase");
						partitionOrderBy = String.Format(" ORDER BY {0} ", frag.LimitRowsPerAgentPartitionOrder);
					}
					limitRowsPerAgentPartitionOrder = String.Format(" ROW_NUMBER() OVER (PARTITION BY {1}.agentguid {0}) AS rn, ", partitionOrderBy, frag.BaseTableAlias);
				}

			}

			// this is where we filter!
			if (agentGuidsInPage != null)
			{
				List<string> agentGuidParamNames = new List<string>();
				// Each guid is passed as its own parameter, @agentGuidInPage0, @agentGuidInPage1
				// and so on. An empty list adds "1 = 0", which matches no rows.
				for (int i = 0; i < agentGuidsInPage.Count; i++)
				{
					string paramName = "agentGuidInPage" + i;
					ourParameters.Add(paramName, agentGuidsInPage[i]);
					agentGuidParamNames.Add("@" + paramName);
				}
				whereClauses.Add(agentGuidParamNames.Count == 0 ? " 1 = 0 " : string.Format(" {0}.agentGuid IN ({1}) ", baseTableAlias, string.Join(",", agentGuidParamNames.ToArray())));
			}
			// This call creates the filter table on first use. Because this clause is always
			// added, the from clause below always has a WHERE.
			whereClauses.Add(String.Format(" {0}.agentGuid IN (SELECT agentGuid FROM {1})", baseTableAlias, this.GetFilteredMachineTable(pagerOptions)));

			selectClause = string.Join(", ", selectClauses.ToArray());
			sqlParameters = ourParameters;
			// The result has the form " users AS u <joins>  WHERE a AND b", which the callers
			// place straight after FROM.
			fromJoinAndWhereClauses = String.Format(" {0} AS {1} {2} {3} {4}", baseTableName, baseTableAlias, String.Join(" ", baseJoinClauses.ToArray()), whereClauses.Count == 0 ? string.Empty : " WHERE ", String.Join(" AND ", whereClauses.ToArray()));
			orderBy = string.Join(", ", orderBys.ToArray());

			// These checks run after the filter table may already exist; the finally blocks of the
			// public entry points still drop it.
			if (String.IsNullOrEmpty(selectClause))
				throw new ArgumentException("Invalid Empty Select Clause");

			if (String.IsNullOrEmpty(orderBy))
				throw new ArgumentException("Invalid Empty Order By Clause");
		}

		private int? m_vsaSessionId;
		private int VSASessionId
		{
			get
			{
				// Looked up once per instance and reused by both JSON entry points.
				if (this.m_vsaSessionId == null)
				{
					this.m_vsaSessionId = VSASession.GetSessionId();
				}
				return this.m_vsaSessionId.Value;
			}
		}

		private String m_filteredMachineTable = null;
		private String GetFilteredMachineTable(PagerOptions pagerOptions)
		{
			if (m_filteredMachineTable == null)
			{
				// The GUID in "N" format gives every call its own table name, so separate requests
				// do not share tables. Unlike the operator class, no selection filtering is
				// applied here.
				m_filteredMachineTable = String.Format("tempdb.dbo.machineList_{0}", System.Guid.NewGuid().ToString("N"));
				FilteredTableGenerator.GenerateFilteredTable(pagerOptions, m_filteredMachineTable);
			}
			return m_filteredMachineTable;
		}

		private void DropFilterTable()
		{
			if (m_filteredMachineTable != null)
			{
				FilteredTableGenerator.DropTable(m_filteredMachineTable);
				// Clearing the field lets the same instance build a new table on its next call.
				m_filteredMachineTable = null;
			}
		}

		// Read the table into the proper JSON output
		protected void ReadDataFromTable(JObject rootJSON, DataTable dt, Dictionary<string, object> requestCache)
		{
			JArray machinesJSON = new JArray();
			rootJSON["machines"] = machinesJSON;

			foreach (DataRow row in dt.Rows)
			{
				JObject rowJson = new JObject();

				foreach (DataColumn column in dt.Columns)
				{
					// Database nulls become JSON nulls, and Guid values are stored as strings.
					// Every column is copied, including helper columns such as RowNumber and rn.
					var val = row[column] == DBNull.Value ? null : row[column];
					if (val is Guid)
					{
						rowJson[column.ColumnName] = ((Guid)val).ToString();
					}
					else
					{
						rowJson[column.ColumnName] = new JValue(val);
					}
				}

				// Mixins run after all columns are copied, so they can overwrite copied fields.
				// With no mixins, every row is kept.
				bool shouldContinue = (this.mMixin == null || this.ApplyRowMixins(rowJson, row, requestCache));
				
				if (shouldContinue)
				{
					machinesJSON.Add(rowJson);
				}
			}
		}
	}
}
