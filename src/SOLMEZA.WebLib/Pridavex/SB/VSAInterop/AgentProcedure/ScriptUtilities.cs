/*
 * Deletes agent procedures and their stored rows from the database, either by ID or for every
 * script that shares a name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Pridavex.SB.VSAInterop.DB;

using Valtania.DB.SQL;

namespace Pridavex.SB.VSAInterop.AgentProcedure
{
	public class ScriptUtilities
	{
		public static void DeleteScriptByName(string scriptName)
		{
			// IDs are collected first and the table is disposed before any deletion runs. Every
			// script with that name is removed.
			List<long> scriptIdList = new List<long>();

			String sql = @"SELECT scriptId FROM scriptIdTab WHERE scriptName = @scriptName";
			SqlCommand command = new SqlCommand(sql);
			command.Parameters.Add(new SqlParameter("scriptName", scriptName));

			using(DataTable tblScriptIds = GenericClient.ExecuteDataTable(command))
			{
				foreach (DataRow row in tblScriptIds.Rows)
				{
					scriptIdList.Add(Convert.ToInt64(row["scriptId"]));
				}

			}

			foreach (long scriptId in scriptIdList)
			{
				DeleteScriptById(scriptId);
			}
		}

		public static void DeleteScriptById(long scriptId)
		{
			// On VSA version numbers from 6000000 up, the procedure's schedules are first removed
			// from Hermes. The call is given a query that yields the orgCalendarSchedule IDs for
			// this script.
			if (Pridavex.SB.VSAInterop.KServer.VSAVersion.GetVSAVersionAsInt() >= 6000000)
			{
				string scheduleIdsSql = @"
					SELECT
						o.id
					FROM	
						orgCalendarSchedule o
					WHERE
						o.scriptId = @scriptId";				

				SQLParams scheduleIdsParams = new SQLParams { { "scriptId", scriptId } };
				Pridavex.SB.VSAInterop.Scheduler.HermesScheduler.RemoveFromHermes(scheduleIdsSql, scheduleIdsParams);
			}

			// One batch clears the script's rows from five tables.
			String sql = @"DELETE FROM scriptIdTab WHERE scriptId = @scriptId;
								DELETE FROM scriptIf WHERE scriptId = @scriptId;
								DELETE FROM scriptThenElse WHERE scriptId = @scriptId;
								DELETE FROM scriptAssignment WHERE scriptId = @scriptId;
								DELETE FROM scriptDoneAction WHERE scriptId = @scriptId";
			SqlCommand command = new SqlCommand(sql);
			command.Parameters.Add(new SqlParameter("scriptId", scriptId));
			GenericClient.ExecuteNonQuery(command);
		}
	}
}
