/*
 * Checks, against the shared seeded site, how query rows become objects, how an admin without an
 * id resolves, and how a machine listing joined to configLog pages, limits and filters its rows.
 * Each listing call runs inside a Visit so the library sees a request with a session. By default
 * that session is sam's, who sees only the groupA agents 111 and 333. Tests that change configLog,
 * appSession or the admins tables undo it in finally, because every class in the collection shares
 * one database.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.MachineList;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    /// <summary>Objects filled from query rows, admins looked up by name, and machine listings: pages, rows per machine, mixins, filter tables.</summary>
    [Collection("Interop VSA site")]
    public class ListingAndMappingTests : InteropTests
    {
        /// <summary>A row of the admins, mapped by the column names onto a field and properties.</summary>
        public class AdminRow
        {
            /// <summary>
            /// Filled from the column aliased ID; the test expects a field to be mapped just as the
            /// properties are.
            /// </summary>
            public int ID;
            public string Name { get; set; }
            public string FirstName { get; set; }
        }

        /// <summary>Machines with one row per config-log entry; dynamic rows per machine when paged by machine.</summary>
        private class MachinesWithLog : MachineListing
        {
            /// <summary>
            /// Joins one configLog row per matching entry onto each machine. limitRowsPerAgent caps
            /// those rows per agent, taken in description order; null leaves them uncapped.
            /// </summary>
            public MachinesWithLog(bool pagedByMachine, int? limitRowsPerAgent)
            {
                SqlFragments.Add(new SqlFragment { SelectClause = "c.description", JoinClauseBuilder = a => "LEFT JOIN configLog c ON c.agentGuid = " + a + ".agentGuid",
                    OrderBy = new[] { "description" }, LimitRowsPerAgent = limitRowsPerAgent, LimitRowsPerAgentPartitionOrder = "c.description" });
                // Paging by machine is the mode the tests pair with a varying number of rows per
                // machine.
                if (pagedByMachine)
                {
                    PagerSqlFragments = new List<SqlFragment> { new StandardSqlFragment() };
                }
            }
        }

        public ListingAndMappingTests(InteropSite site) : base(site) { }

        private static string Machines(string list)
        {
            // Reduces the JSON list to agentGuid|description pairs joined by ';', so a machine
            // without a log entry shows as '333|'.
            return string.Join(";", JObject.Parse(list)["machines"].Select(m => (string)m["agentGuid"] + "|" + (string)m["description"]));
        }

        private string List(MachineListing listing, string session = "20000002")
        {
            string list = null;
            // GetMachineListJson reads the admin from the request's session, so it must run inside
            // the Visit.
            new Visit("list.ashx", "", session).Run(() => list = listing.GetMachineListJson());
            return Machines(list);
        }

        [Fact]
        public void ObjectsAreFilledFromTheColumnsOfTheirFieldsAndProperties()
        {
            // 'nofirst' has no first name, to show a null column leaving the property empty. It is
            // removed in finally so other tests see only the seeded admins.
            Site.Db.Execute("INSERT INTO administrators (adminName, adminType) VALUES ('nofirst', 1); INSERT INTO adminIdTab (adminId, adminName) VALUES (13, 'nofirst')");
            try
            {
                var mary = (AdminRow)GenericClient.ExecuteSingleObjectSerialization(new SqlCommand(
                    "SELECT ai.adminId AS ID, a.adminName AS Name, a.firstName AS FirstName FROM administrators a JOIN adminIdTab ai ON ai.adminName = a.adminName WHERE ai.adminId = 10"), typeof(AdminRow));
                var all = GenericClient.ExecuteMultipleObjectsSerialization(new SqlCommand(
                    "SELECT ai.adminId AS ID, a.adminName AS Name, a.firstName AS FirstName FROM administrators a JOIN adminIdTab ai ON ai.adminName = a.adminName WHERE ai.adminId IN (11, 13) ORDER BY ai.adminId"), typeof(AdminRow));

                Assert.Equal(new object[] { 10, "mary", "Mary" }, new object[] { mary.ID, mary.Name, mary.FirstName });
                // The multiple-object call returns untyped objects in query order, hence the Cast.
                // nofirst's missing FirstName prints as nothing.
                Assert.Equal(new[] { "11|sam|Sam", "13|nofirst|" }, all.Cast<AdminRow>().Select(a => a.ID + "|" + a.Name + "|" + a.FirstName));
            }
            finally
            {
                Site.Db.Execute("DELETE FROM administrators WHERE adminName = 'nofirst'; DELETE FROM adminIdTab WHERE adminName = 'nofirst'");
            }
        }

        [Fact]
        public void AnAdminWithoutAnIdIsTheEmptyAdmin()
        {
            Site.Db.Execute("INSERT INTO administrators (adminName, adminType) VALUES ('noid', 1)");
            try
            {
                // 'noid' has an administrators row but no adminIdTab row. The lookup is expected
                // to give the shared AdminInfo.Empty instance, not null or a new object.
                new Visit("x.aspx", "", "20000002").Run(() => Assert.Same(AdminInfo.Empty, AdminInfo.GetAdminInfoByName("noid")));
            }
            finally
            {
                Site.Db.Execute("DELETE FROM administrators WHERE adminName = 'noid'");
            }
        }

        [Fact]
        public void ListIsEmptyPastItsLastPageWhenRowsPerMachineVary()
        {
            // With one log row, sam's list has two rows (111|a and 333|), so a startRow of 10 lies
            // past the last page.
            Site.Db.Execute("DELETE FROM configLog; INSERT INTO configLog (agentGuid, description) VALUES (111, 'a'); UPDATE appSession SET startRow = 10 WHERE appSessionId = 20000002");
            try
            {
                Assert.Equal("", List(new MachinesWithLog(true, null)));
            }
            finally
            {
                Site.Db.Execute("DELETE FROM configLog; UPDATE appSession SET startRow = NULL WHERE appSessionId = 20000002");
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFragmentLimitsTheRowsOfEachMachineToItsFirstRows(bool pagedByMachine)
        {
            // Three entries for 111 go in out of order: c, a, b. With a limit of 2 ordered by
            // description, 111 keeps a and b and drops c. 333 has no entries and still appears
            // once, with an empty description. Both paging modes must give the same list.
            Site.Db.Execute("DELETE FROM configLog; INSERT INTO configLog (agentGuid, description) VALUES (111, 'c'); INSERT INTO configLog (agentGuid, description) VALUES (111, 'a'); INSERT INTO configLog (agentGuid, description) VALUES (111, 'b')");
            try
            {
                Assert.Equal("111|a;111|b;333|", List(new MachinesWithLog(pagedByMachine, 2)));
            }
            finally
            {
                Site.Db.Execute("DELETE FROM configLog");
            }
        }

        [Fact]
        public void ARowIsLeftOutWhenAnyOfItsMixinsDropsIt()
        {
            Site.Db.Execute("DELETE FROM configLog");
            var listing = new MachinesWithLog(false, null);
            // The first mixin drops 333 and the second keeps everything, yet 333 stays out, so one
            // false is enough to remove a row.
            listing.MixinRow += (data, row, cache) => (string)data["agentGuid"] != "333";
            listing.MixinRow += (data, row, cache) => true;

            Assert.Equal("111|", List(listing));
        }

        [Fact]
        public void AListingCanBeAskedForItsListTwice()
        {
            Site.Db.Execute("DELETE FROM configLog");
            var listing = new MachinesWithLog(false, null);

            // The second call on the same listing object must give the same list as the first.
            Assert.Equal(new[] { "111|;333|", "111|;333|" }, new[] { List(listing), List(listing) });
        }
    }
}
