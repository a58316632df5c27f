/*
 * Builds a temporary filtered machine table in tempdb, can narrow it by a user's selection, and
 * copies the remaining agent GUIDs into machChecks for one admin. The SetupMachChecksTable
 * overloads resolve the admin id and selection arguments, then call the full version. That version
 * creates a uniquely named table through GenerateFilteredTable, applies FilterBasedOnSelection
 * when a selection is given, and replaces the admin's machChecks rows. The temporary table is
 * dropped in a finally block.
 */
using System;
using System.Text.RegularExpressions;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Admin;

namespace Pridavex.SB.VSAInterop.MachineList
{
    public class FilteredTableGenerator
    {
        public static void GenerateFilteredTable(PagerOptions pagerOptions, string tableName)
        {
            // Dropping first lets the stored procedure create the table even if one with this name
            // already exists.
            DropTable(tableName);

            const string sql = @"
									DECLARE @status bit;
									EXEC @status = sp_SetupFilteredMachineListNamed
										@adminID,
										@machineFilter,
										@groupFilter,
										@activeViewId,
										@tableName,
										'',
										@adminScope;
									SELECT @status";

            // The batch returns the procedure's status through SELECT @status, read here as a
            // bool; false raises the exception below.
            bool status = SQLClientExecute.ScalarOperation<bool>(sql, new SQLParams
                {
                    { "adminID", AdminInfo.GetLoggedInAdminInfo().ID },
                    { "machineFilter", pagerOptions.MachineFilter },
                    { "groupFilter", pagerOptions.GroupFilter },
                    { "activeViewId", pagerOptions.ActiveViewId },
                    { "adminScope", pagerOptions.AdminScope },
                    { "tableName", tableName }
                });

            if (!status)
            {
                throw new InvalidOperationException("Failed to Create Filtered Table");
            }
        }
        public static void DropTable(string tableName)
        {
            // The existence check through object_id makes a drop of an absent table a no-op;
            // tableName is placed into the SQL text as given.
            string sql = string.Format(@"	IF EXISTS (	SELECT 'X'
															FROM tempdb.dbo.sysobjects
															WHERE
																id = object_id('{0}'))
														BEGIN
															DROP TABLE {0}
														END", tableName);

            SQLClientExecute.NonQueryOperation(sql);
        }

        /// <summary>
        /// For example "12, 34," passes, while any letter or quote causes FilterBasedOnSelection to
        /// throw.
        /// </summary>
        static readonly Regex s_guidList = new Regex(@"^[0-9\s,]*$"); // empty is supported

        public static void FilterBasedOnSelection(string tableName,
                                                  bool shouldSelectAll,
                                                  string exceptionList)
        {
            #region Parameter validation

            if (tableName == null) throw new ArgumentNullException("tableName");
            if (exceptionList == null) throw new ArgumentNullException("exceptionList");

            if (!s_guidList.IsMatch(exceptionList))
            {
                throw new ArgumentException(
                    string.Format(@"Invalid characters in list of guids: {0}", exceptionList)
                    );
            }

            #endregion

            // Only leading and trailing commas are removed, so ",12,34," becomes "12,34" and ","
            // becomes empty.
            exceptionList = exceptionList.Trim(',');
            if (string.IsNullOrEmpty(exceptionList))
            {
                if (!shouldSelectAll)
                {
                    // no exceptions and don't select == nothing 
                    throw new ArgumentException(@"Empty exception list without select all");
                }

                // Select all with no exceptions keeps every row of the filtered table.
                return;
            }

            string notIn;
            // With select all, the list names machines to exclude, so they are deleted; otherwise
            // the list names the only machines to keep, so for "12,34" every other agent is
            // deleted.
            if (shouldSelectAll)
            {
                notIn = " IN ";
            }
            else
            {
                notIn = " NOT IN ";
            }

            string sql = string.Format(@"	DELETE FROM {0}
												WHERE agentGuid {1} ({2})",
                                       tableName, notIn, exceptionList);
            SQLClientExecute.NonQueryOperation(sql);
        }

        public static void SetupMachChecksTable()
        {
            AdminInfo ai = AdminInfo.GetLoggedInAdminInfo();
            SetupMachChecksTable(ai.ID);
        }

        public static void SetupMachChecksTable(int adminId)
        {
            // Passing null for both arguments skips selection filtering.
            SetupMachChecksTable(adminId, null, null);
        }

        public static void SetupMachChecksTable(bool? shouldSelectAll, string exceptionList)
        {
            AdminInfo ai = AdminInfo.GetLoggedInAdminInfo();
            SetupMachChecksTable(ai.ID, shouldSelectAll, exceptionList);
        }

        public static void SetupMachChecksTable(int adminId, bool? shouldSelectAll, string exceptionList)
        {
            // Both or neither must be given: (true, null) and (null, "1") throw, while (null,
            // null) is accepted.
            if ((!shouldSelectAll.HasValue) != (exceptionList == null))
            {
                throw new ArgumentException(@"Either both shouldSelectAll and exceptionList should be null, or neither should be null");
            }

            string tableName;
            // A new GUID in "N" format gives each call its own table, so concurrent setups do not
            // share a table.
            tableName = string.Format(@"tempdb.dbo.machCheck_{0}", Guid.NewGuid().ToString("N"));
            try
            {
                GenerateFilteredTable(PagerOptions.DefaultPagerOptions, tableName);

                if (shouldSelectAll != null)
                {
                    FilterBasedOnSelection(tableName, shouldSelectAll.Value, exceptionList);
                }

                // The delete and insert run in one batch, so the admin's rows are replaced rather
                // than appended.
                string sql = string.Format(@"	DELETE FROM machChecks WHERE sessionAdminId = @adminId;
												INSERT INTO machChecks (sessionAdminId, agentGuid)
												SELECT @adminId, agentGuid FROM {0};",
                                           tableName);

                SQLClientExecute.NonQueryOperation(sql, new SQLParams
                                                            {
                                                                {"adminId", adminId}
                                                            });
            }
            finally
            {
                // Runs even when generation, filtering or the insert throws, so the temporary
                // table does not outlive the call.
                DropTable(tableName);
            }
        }
    }
}
