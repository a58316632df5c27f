/*
 * Loads the current session's paging and filter state from the appSession table into a
 * PagerOptions object, keeping the field initializers when no row matches.
 */
using System;
using System.Data;
using System.Web;
using System.Web.SessionState;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Utilities;

using Valtania;
using Newtonsoft.Json;

namespace Pridavex.SB.VSAInterop.MachineList
{
	/// <summary>
	/// Summary description for PagerOptions
	/// </summary>
	public class PagerOptions
	{
		public string MachineFilter = "";
		public string GroupFilter = "";
		public int RowsPerPage = 10;
		public int StartRow = 0;
		public int ActiveViewId = 0;
		public string AdminScope = "0";	//Root level "0", Partner level "2", Org level "1"

		public static PagerOptions DefaultPagerOptions
		{
			get
			{
				// ISNULL supplies the same values as the field initializers, so a row with null
				// columns gives the same settings as a missing row.
				string sql =
				@"SELECT TOP 1
									ISNULL(a.machineIdFil, '') AS machineFilter,
									ISNULL(a.groupIdFil, '') AS groupFilter,
									ISNULL(a.rowPerPage, 10) AS rowsPerPage,
									ISNULL(a.startRow, 0) AS startRow,
									ISNULL(a.activeViewId, 0) AS activeViewId,
									ISNULL(a.adminScopeStr, '0') AS adminScopeStr
								FROM
									appSession a
								WHERE a.appSessionId = @sessionId";

				DataTable resultTable = SQLClientExecute.FillOperation(sql, new SQLParams { { "sessionId", VSASession.GetSessionId() } });

				PagerOptions result = new PagerOptions();
				// Each read of this property runs the query and builds a new object; nothing is
				// cached.
				if (resultTable.Rows.Count > 0)
				{
					DataRow r = resultTable.Rows[0];
					result.MachineFilter = Convert.ToString(r["machineFilter"]);
					result.GroupFilter = Convert.ToString(r["groupFilter"]);
					result.RowsPerPage = Convert.ToInt32(r["rowsPerPage"]);
					result.StartRow = Convert.ToInt32(r["startRow"]);
					result.ActiveViewId = Convert.ToInt32(r["activeViewId"]);
					result.AdminScope = Convert.ToString(r["adminScopeStr"]);
				}

				return result;
			}
		}//end property

	}//end class

}//end namespace
