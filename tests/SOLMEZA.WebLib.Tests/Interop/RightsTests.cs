/*
 * Tests object-sharing rights and remote-control policy against the shared interop site's
 * database. The sharing test seeds temporary share rows and moves them onto object 7. It then
 * probes access for several admins, partitions and object types, and finally deletes the entries.
 * The remote-control theory seeds one role policy and one machine policy, then checks which of
 * them, or the default, a RemoteControlAccess reports for a given agent and admin. Both tests
 * change shared tables, so they rely on the "Interop VSA site" collection, whose members xUnit
 * runs one after another.
 */
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Security;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Interop
{
    [Collection("Interop VSA site")]
    public class RightsTests : InteropTests
    {
        public RightsTests(InteropSite site) : base(site) { }

        [Fact]
        public void SharingMovesFromTheTemporaryRowsToTheObjectAndGrantsItsAdminsAndGroups()
        {
            // The temp table holds one row flagged TempRowIsShareValues that carries the object's
            // ShareAll and ReadWrite values, plus one row per grantee. Grantee 101 also appears in
            // adminGroupAcl as the group of admin 12, and the row of object type 4 belongs to
            // another kind of object.
            Site.Db.Execute(@"CREATE TABLE shareObject (ID int, ShareAll bit, ReadWrite int);
                CREATE TABLE shareSecurity (ID int, AdminID int, ObjectType int, partitionid numeric(26,0));
                CREATE TABLE shareSecurityTemp (ID int, AdminID int, ObjectType int, ShareAll bit, ReadWrite int, TempRowIsShareValues bit);
                INSERT INTO shareObject VALUES (7, 0, 0);
                INSERT INTO shareSecurityTemp VALUES (11, 0, 3, 1, 2, 1);
                INSERT INTO shareSecurityTemp VALUES (11, 11, 3, 0, 0, 0);
                INSERT INTO shareSecurityTemp VALUES (11, 101, 3, 0, 0, 0);
                INSERT INTO shareSecurityTemp VALUES (11, 10, 4, 0, 0, 0);
                INSERT INTO adminGroupAcl (adminId, adminGroupId) VALUES (12, 101)");

            // Arguments in order: temp table, target table, object table, object type 3, object id
            // 7, acting admin "11" and partition "1".
            ObjectAccess.TransferSecurityFromTempTable("shareSecurityTemp", "shareSecurity", "shareObject", 3, 7, "11", "1");

            // The flagged row's values (ShareAll 1, ReadWrite 2) are expected on object 7 itself,
            // not as a grant.
            Assert.Equal(new[] { "7|True|2" }, Site.Rows("SELECT ID, ShareAll, ReadWrite FROM shareObject"));
            Assert.Equal(new[] { "11|4" }, Site.Rows("SELECT ID, ObjectType FROM shareSecurityTemp"));     // another object type's rows stay
            // sam himself, admin 12 through role 101; not mary, not in another partition, not as another object type
            Assert.Equal(new[] { true, true, false, false, false }, new[] {
                ObjectAccess.AdminHasAccessToObject(7, 3, "shareSecurity", "11", "1"), ObjectAccess.AdminHasAccessToObject(7, 3, "shareSecurity", "12", "1"),
                ObjectAccess.AdminHasAccessToObject(7, 3, "shareSecurity", "10", "1"), ObjectAccess.AdminHasAccessToObject(7, 3, "shareSecurity", "11", "2"),
                ObjectAccess.AdminHasAccessToObject(7, 4, "shareSecurity", "11", "1") });

            // Deleting by object id and type is expected to remove every grant, so admin 11, who
            // had access just above, loses it.
            ObjectAccess.DeleteSecurityEntriesForObject("shareSecurity", 7, 3);
            Assert.False(ObjectAccess.AdminHasAccessToObject(7, 3, "shareSecurity", "11", "1"));
        }

        /// <summary>
        /// The cases show the precedence: a machine policy wins over the admin's role policy, and
        /// the role policy wins over the default. The prompts are passed HTML-escaped and expected
        /// back with literal angle brackets.
        /// </summary>
        [Theory]
        [InlineData("111", 11, false, RemoteControlNotificationType.RequirePermissionDeniedIfNoLogin, "Allow <admin>?")]   // the machine's policy
        [InlineData("333", 11, true, RemoteControlNotificationType.IfUserLoggedInDisplayAlert, "Group prompt")]         // sam's role's policy
        [InlineData("333", 10, false, RemoteControlNotificationType.SilentlyTakeControl,
            "The system administrator <admin> is asking to remotely control your computer. OK to allow remote control?")]      // none: the default
        public void RemoteControlPolicyOfTheMachineElseOfTheAdminsRoles(string agentGuid, int adminId, bool groupPolicy, RemoteControlNotificationType type, string prompt)
        {
            // Clearing the table first stops rows from an earlier case leaking into this one. The
            // single row has a NULL agentGuid, so it applies to role 101 rather than to a machine.
            Site.Db.Execute(@"DELETE FROM rcNotifyPolicy; INSERT INTO rcNotifyPolicy (agentGuid, adminGroupId, remoteControlNotify, notifyText, askText, terminateNotify, terminateText, requireRcNote)
                VALUES (NULL, 101, 2, 'Group notice', 'Group prompt', 0, '', 0)");
            // Only machine 111 gets a policy of its own, so the case for agent 333 falls through
            // to the role.
            RemoteControlAccess.SetAccessForMachine("111", true, true, "Ended by &lt;admin&gt;", RemoteControlNotificationType.RequirePermissionDeniedIfNoLogin, "Taking over", "Allow &lt;admin&gt;?");

            // The admin is looked up by id, so no session or request is needed here.
            var access = new RemoteControlAccess(agentGuid, AdminInfo.GetAdminInfoById(adminId));

            // Packing the three properties into one array reports all of them together when the
            // comparison fails.
            Assert.Equal(new object[] { groupPolicy, type, prompt }, new object[] { access.GroupPolicyApplied, access.NotificationType, access.NotificationPrompt });
        }
    }
}
