/*
 * Reads, for the logged-in administrator, the stored group filter and the list of machine groups
 * that admin may choose from. The valid list is built one of two ways depending on server version:
 * older versions key group ownership on the admin's name in groupIdMap, newer ones on the session
 * scope. In both ways, a groupIdMap row whose groupId is "*" makes the admin see every group. Rows
 * are gathered through GenericClient.ExecuteSql with a command factory and a reader callback.
 */
using System;

namespace Pridavex.SB.VSAInterop.Browser
{
    public class GroupFilter
    {
        /// <summary>
        /// Returns groupIdFil from the admin's adminMachFil row; Convert.ToString turns a null or
        /// DBNull result into an empty string.
        /// </summary>
        public static string GetSelectedGroupIdFilter()
        {
            var adminInfo = Pridavex.SB.VSAInterop.Admin.AdminInfo.GetLoggedInAdminInfo();

            String sql = "SELECT groupIdFil FROM adminMachFil WHERE adminId = @adminId";

            var cmd = new System.Data.SqlClient.SqlCommand(sql)
                {
                    Parameters =
                    {
                        new System.Data.SqlClient.SqlParameter("adminId", adminInfo.ID)
                    }
                };

            return System.Convert.ToString(Pridavex.SB.VSAInterop.DB.GenericClient.ExecuteScalar(cmd));
        }

        public static System.Collections.Specialized.StringCollection GetValidGroupIdFilterListForAdmin()
        {
            int VSAVersionAsInt = Pridavex.SB.VSAInterop.KServer.VSAVersion.GetVSAVersionAsInt();
            // Versions below 5090000 use the name-based lookup; for example, 5080000 takes
            // GetValidGroupsWithoutRoles, while 5090000 and above take GetValidGroupsWithRoles.
            if (VSAVersionAsInt < 5090000)
                return GetValidGroupsWithoutRoles();
            else
                return GetValidGroupsWithRoles();
        }

        /// <summary>
        /// A master admin, or one whose first groupIdMap row has groupId "*", gets showAll; others
        /// get only the groups mapped to their own name.
        /// </summary>
        private static System.Collections.Specialized.StringCollection GetValidGroupsWithoutRoles()
        {
            System.Data.SqlClient.SqlCommand cmd;

            var adminInfo = Pridavex.SB.VSAInterop.Admin.AdminInfo.GetLoggedInAdminInfo();

            bool showAll = false;
            if (adminInfo.IsMaster)
                showAll = true;
            else
            {
                String sql = "SELECT TOP 1 groupId FROM groupIdMap WHERE adminName = @adminName";
                cmd = new System.Data.SqlClient.SqlCommand(sql);
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("adminName", adminInfo.Name));
                showAll = "*" == System.Convert.ToString(Pridavex.SB.VSAInterop.DB.GenericClient.ExecuteScalar(cmd));
            }

            // With showAll the filter compares adminName to an empty literal, so the rows returned
            // are those stored under an empty admin name; the "*" marker row is excluded either
            // way.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("SELECT DISTINCT g.groupId FROM groupIdMap g WHERE (g.groupId != '*') AND (g.adminName = ");

            if (!showAll)
                sb.Append("@adminName");
            else
                sb.Append("''");

            sb.Append(") ORDER BY g.groupId; ");

            cmd = new System.Data.SqlClient.SqlCommand(sb.ToString());
            // The parameter is added only when the SQL text references @adminName.
            if (!showAll)
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("adminName", adminInfo.Name));

            System.Collections.Specialized.StringCollection groupList = new System.Collections.Specialized.StringCollection();

            // The factory binds the prepared command to the connection GenericClient supplies; the
            // reader callback copies the first column of each row, and the cast needs every
            // groupId to be a non-null string.
            Pridavex.SB.VSAInterop.DB.GenericClient.ExecuteSql(conn =>
            {
                cmd.Connection = conn;
                return cmd;
            }
            , delegate(System.Data.SqlClient.SqlDataReader reader)
            {
                while (reader.Read())
                {
                    groupList.Add((string)reader[0]);
                }
                return;
            }
            );

            return groupList;
        }

        /// <summary>
        /// The admin's session scope decides: if its first groupIdMap row is "*", every group name
        /// in the admin's partition comes from machGroup; otherwise only the groupIdMap rows for
        /// that scope are returned.
        /// </summary>
        private static System.Collections.Specialized.StringCollection GetValidGroupsWithRoles()
        {

            var adminInfo = Pridavex.SB.VSAInterop.Admin.AdminInfo.GetLoggedInAdminInfo();

            // first lookup the scope in order to determine whether this is the root scope
            String sql = "SELECT TOP 1 groupId FROM groupIdMap WHERE adminScopeFK = @sessionScope";

            var cmd = new System.Data.SqlClient.SqlCommand(sql);
            cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("sessionScope", adminInfo.SessionScope));

            bool showAll = "*" == System.Convert.ToString(Pridavex.SB.VSAInterop.DB.GenericClient.ExecuteScalar(cmd));

            if (showAll)
            {
                // groupName is aliased to groupId so both branches yield one string column, read
                // the same way by the callback below.
                sql = "SELECT g.groupName as groupId FROM machGroup g WHERE g.partitionId = @partitionId ORDER BY g.groupName;";
                cmd = new System.Data.SqlClient.SqlCommand(sql);
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("partitionId", adminInfo.PartitionId));
            }
            else
            {
                sql = "SELECT g.groupId FROM groupIdMap g WHERE g.adminScopeFK = @sessionScope ORDER BY g.groupId; ";
                cmd = new System.Data.SqlClient.SqlCommand(sql);
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("sessionScope", adminInfo.SessionScope));
            }

            System.Collections.Specialized.StringCollection groupList = new System.Collections.Specialized.StringCollection();

            Pridavex.SB.VSAInterop.DB.GenericClient.ExecuteSql(conn =>
                {
                    cmd.Connection = conn;
                    return cmd;
                }
                , delegate(System.Data.SqlClient.SqlDataReader reader)
                {
                    while (reader.Read())
                    {
                        groupList.Add((string)reader[0]);
                    }
                    return;
                }
            );

            return groupList;
        }


    }
}
