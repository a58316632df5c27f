/*
 * Runs machine listings, the pager and the machine operators against the shared seeded site under
 * mary's or sam's session. MachinesWithOs joins the OS columns, drops Linux rows in its row mixin
 * and records the temporary table's name in meta through its aggregate mixin. That lets tests
 * check the table is gone once the list is built. The operator tests work on solmezaAgentSettings.
 * Their selection is a select-all flag plus a comma list of agent ids, read as exceptions when
 * select-all is set and as the picked machines otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pridavex.SB.VSAInterop.MachineList;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    [Collection("Interop VSA site")]
    public class MachineListTests : InteropTests
    {
        /// <summary>Machines with their OS, Linux ones left out by the row mixin; optionally one row per config-log entry.</summary>
        private class MachinesWithOs : MachineListing
        {
            public MachinesWithOs(bool rowPerLogEntry)
            {
                // OSSqlFragment supplies the osInfo and osType columns the row mixin reads.
                SqlFragments.Add(new OSSqlFragment());
                if (rowPerLogEntry)
                {
                    SqlFragments.Add(new SqlFragment { SelectClause = "c.description", JoinClauseBuilder = a => "LEFT JOIN configLog c ON c.agentGuid = " + a + ".agentGuid", OrderBy = new[] { "description" } });
                    // Paged by machine, since the config-log join gives a varying number of rows
                    // per machine.
                    PagerSqlFragments = new List<SqlFragment> { new StandardSqlFragment() };
                }
                // Copies osInfo into the JSON row as 'os'; returning false for Linux leaves that
                // row out.
                MixinRow += (data, row, cache) => { data["os"] = Convert.ToString(row["osInfo"]); return Convert.ToString(row["osType"]) != "Linux"; };
                // The aggregate mixin receives the temporary table's name, saved into meta so the
                // test can look it up.
                MixinAggregate += (data, table, cache) => data["meta"]["table"] = table;
            }
        }

        public MachineListTests(InteropSite site) : base(site) { }

        private static string Machines(JObject list, params string[] fields)
        {
            // Joins the chosen fields of each machine with '|' and the machines with ';'.
            return string.Join(";", list["machines"].Select(m => string.Join("|", fields.Select(f => (string)m[f]))));
        }

        [Fact]
        public void ListShowsTheAdminsMachinesThroughItsMixinsAndDropsItsTable()
        {
            // 333 is set to Linux so the mixin drops it; it goes back to '7' in finally.
            Site.Db.Execute("UPDATE userIpInfo SET osType = 'Linux' WHERE agentGuid = 333");
            try
            {
                JObject mary = null, sam = null;
                new Visit("list.ashx", "", "20000001").Run(() => mary = JObject.Parse(new MachinesWithOs(false).GetMachineListJson()));
                new Visit("list.ashx", "", "20000002").Run(() => sam = JObject.Parse(new MachinesWithOs(false).GetMachineListJson()));

                // Mary sees all three agents minus 333. Sam sees only groupA, so once 333 goes
                // only pc1 is left.
                Assert.Equal("mac2.groupB|Mac OS X 10.6.8;pc1.groupA|Windows XP Professional", Machines(mary, "name", "os"));
                Assert.Equal("pc1.groupA|Windows XP Professional", Machines(sam, "name", "os"));
                // count is 3 though only two machines are listed, so the count is taken before the
                // mixin drops rows.
                Assert.Equal(new object[] { 3, 1, 20000001 }, new object[] { (int)mary["meta"]["count"], (int)mary["meta"]["rowPerMachine"], (int)mary["meta"]["sessionId"] });
                // The table name comes qualified with tempdb.dbo.; stripped of that, no object of
                // that name may remain.
                Assert.Equal(0, Site.Db.Scalar("SELECT COUNT(*) FROM sysobjects WHERE name = '" + ((string)mary["meta"]["table"]).Replace("tempdb.dbo.", "") + "'"));
            }
            finally
            {
                Site.Db.Execute("UPDATE userIpInfo SET osType = '7' WHERE agentGuid = 333");
            }
        }

        [Fact]
        public void RowsPerMachineVaryWithTheJoinedRows()
        {
            Site.Db.Execute("DELETE FROM configLog; INSERT INTO configLog (agentGuid, description) VALUES (111, 'a'); INSERT INTO configLog (agentGuid, description) VALUES (111, 'b')");

            JObject list = null;
            new Visit("list.ashx", "", "20000002").Run(() => list = JObject.Parse(new MachinesWithOs(true).GetMachineListJson()));

            // 111 has two log rows and shows twice. 333 has none and shows once with an empty
            // description. 222 is outside sam's groups.
            Assert.Equal("111|a;111|b;333|", Machines(list, "agentGuid", "description"));
            Assert.Equal("Variable", (string)list["meta"]["rowPerMachine"]);
        }

        [Fact]
        public void PagerHeadsEachPageWithItsFirstMachine()
        {
            // Two rows per page over mary's three machines give two pages: indices 0 to 1 headed
            // by mac2, and index 2 headed by pc3.
            Site.Db.Execute("UPDATE appSession SET rowPerPage = 2, startRow = 2 WHERE appSessionId = 20000001");
            try
            {
                JObject pager = null;
                new Visit("list.ashx", "outputHeadersOnly=true", "20000001").Run(() => pager = JObject.Parse(new MachinesWithOs(false).GetPagerJson()));

                Assert.Equal("mac2.groupB|0|0|1;pc3.groupA|1|2|2", Machines(pager, "name", "headerForPage", "pageStartIndex", "pageEndIndex"));
                Assert.Equal(new[] { 3, 2 }, new[] { (int)pager["meta"]["count"], (int)pager["meta"]["pageIndexFromSession"] });
            }
            finally
            {
                Site.Db.Execute("UPDATE appSession SET rowPerPage = NULL, startRow = NULL WHERE appSessionId = 20000001");
            }
        }

        [Fact]
        public void OperatorsChangeTheSelectedMachines()
        {
            Site.Db.Execute("DELETE FROM solmezaAgentSettings");
            new Visit("op.ashx", "", "20000001").Run(() =>
            {
                string table = null;
                // Select-all with 222 excepted inserts 111 and 333 as Pending, with cdpEnabled set
                // by execution. The callback receives the operator's temporary table name.
                new InsertMachinesOperator(true, "222,") { TableToChange = "solmezaAgentSettings", ColumnsToSet = new Dictionary<string, object> { { "installState", "Pending" } },
                    ColumnsToSetViaExecution = new Dictionary<string, string> { { "cdpEnabled", "1" } }, PostOperationCallback = (result, t) => table = t }.Operate();
                // Only 111 and 222 are picked and only 111 has a row, so 111 gets 50 and 222 gets
                // no row.
                new UpdateMachinesOperator(false, "111,222") { TableToChange = "solmezaAgentSettings", ColumnsToSet = new Dictionary<string, object> { { "usageWarningThreshholdInGB", 50 } } }.Operate();
                // 222 has no row and is inserted as Installed with cdpEnabled off. 333 is updated
                // to Installed and keeps cdpEnabled on.
                new InsertOrUpdateMachinesOperator(false, "222,333") { TableToChange = "solmezaAgentSettings", ColumnsToSet = new Dictionary<string, object> { { "installState", "Installed" } } }.Operate();
                Assert.Equal(new[] { "111|Pending|True|50", "222|Installed|False|0", "333|Installed|True|0" },
                    Site.Rows("SELECT CONVERT(varchar(26), agentGuid), installState, cdpEnabled, ISNULL(usageWarningThreshholdInGB, 0) FROM solmezaAgentSettings ORDER BY agentGuid"));

                // Select-all with no exceptions, narrowed by the extra where clause to Installed
                // rows, removes 222 and 333 and leaves 111.
                new DeleteMachinesOperator(true, ",") { TableToDeleteFrom = "solmezaAgentSettings", AdditionalWhereClauseOnDelete = "installState = @state",
                    AdditionalSqlParameters = new[] { new SqlParameter("state", "Installed") } }.Operate();
                Assert.Equal(new[] { "111" }, Site.Rows("SELECT CONVERT(varchar(26), agentGuid) FROM solmezaAgentSettings"));
                Assert.Equal(0, Site.Db.Scalar("SELECT COUNT(*) FROM sysobjects WHERE name = '" + table.Replace("tempdb.dbo.", "") + "'"));
            });
        }

        /// <summary>
        /// A selection of nothing, or exceptions that are not a list of agent ids, must throw
        /// ArgumentException and leave no machineOperator table behind.
        /// </summary>
        [Theory]
        [InlineData(false, ",")]             // nothing picked
        [InlineData(true, "111; DROP TABLE users")]
        public void OperatorRefusesABadSelection(bool selectAll, string exceptions)
        {
            new Visit("op.ashx", "", "20000001").Run(() =>
                Assert.Throws<ArgumentException>(() => new DeleteMachinesOperator(selectAll, exceptions) { TableToDeleteFrom = "solmezaAgentSettings" }.Operate()));
            Assert.Equal(0, Site.Db.Scalar("SELECT COUNT(*) FROM sysobjects WHERE name LIKE 'machineOperator%'"));
        }
    }
}
