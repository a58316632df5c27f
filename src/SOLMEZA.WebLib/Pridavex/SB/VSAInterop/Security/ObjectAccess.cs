/*
 * Reads and writes per-object security rows in tables whose names the caller passes in, so one set
 * of methods serves several object kinds told apart by ObjectType. Each row ties an object ID to
 * an AdminID, which may be an admin or an admin group. TransferSecurityFromTempTable moves sharing
 * settings staged in a temporary table onto a saved object, where the staged rows are keyed by the
 * staging admin's id. It then clears them with RemoveTemporarySecurityEntries.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.Security
{
    public class ObjectAccess
    {
        public static void DeleteSecurityEntriesForObject(string securityTable, int objectId, int objectType)
        {
            // The table name is joined into the SQL text because SQL parameters cannot stand for a
            // table; only the id and type are parameters.
            var query = "DELETE FROM " + securityTable + " WHERE (ID = @objectId AND ObjectType = @objectType)";
            GenericClient.ExecuteNonQuery(
                new SqlCommand(query)
                    {
                        Parameters =
                            {
                                new SqlParameter("objectId", objectId),
                                new SqlParameter("objectType", objectType)
                            }
                    });
        }

        /// <summary>
        /// Returns true when the partition holds at least one row for the object that grants either
        /// the admin directly or any group listed for that admin in adminGroupAcl.
        /// </summary>
        public static bool AdminHasAccessToObject(int objectId, int objectType, string securityTable, string adminId, string partitionId)
        {
            var query = "SELECT COUNT(*) FROM " + securityTable +
                        " WHERE partitionid = @partitionid AND ID = @objectId AND ObjectType = @objectType " +
                        " AND (AdminID = @adminId OR " +
                        " AdminID IN (SELECT adminGroupId FROM adminGroupAcl WHERE adminId = @adminId))";

            return Convert.ToInt32(
                        GenericClient.ExecuteScalar(
                                new SqlCommand(query)
                                    {
                                        Parameters =
                                            {
                                                new SqlParameter("objectId", objectId),
                                                new SqlParameter("objectType", objectType),
                                                new SqlParameter("adminId", adminId),
                                                new SqlParameter("partitionId", partitionId)
                                            }
                                    })) > 0;
        }

        /// <summary>
        /// Deletes staged rows by tempId, which in TransferSecurityFromTempTable is the admin id
        /// the rows were staged under, not an object id.
        /// </summary>
        public static void RemoveTemporarySecurityEntries(string temporarySecurityTable, int tempId, int objectType)
        {
            var query = "DELETE FROM " + temporarySecurityTable + " WHERE (ID = @tempId AND ObjectType = @objectType)";
            GenericClient.ExecuteNonQuery(
                new SqlCommand(query)
                    {
                        Parameters =
                            {
                                new SqlParameter("tempId", tempId),
                                new SqlParameter("objectType", objectType)
                            }
                    });
        }

        /// <summary>
        /// Runs its steps in a fixed order: read the share defaults, write them onto the object
        /// row, read the staged grants, insert one security row per grant, then delete all staged
        /// rows for this admin and type. adminId must be an integer string, because Int32.Parse
        /// throws FormatException otherwise, before any query runs.
        /// </summary>
        public static void TransferSecurityFromTempTable(string temporarySecurityTable, string actualSecurityTable, string objectTable, int objectType, int objectId, string adminId, string partitionid)
        {
            var adminIdInt = Int32.Parse(adminId);

            // Retrieve default share values
            var query = "SELECT ShareAll, ReadWrite FROM " + temporarySecurityTable +
                        " WHERE ID = @adminId AND ObjectType = @objectType AND TempRowIsShareValues=1";
            var cmd = new SqlCommand(query);
            cmd.Parameters.Add(new SqlParameter("adminId", adminIdInt));
            cmd.Parameters.Add(new SqlParameter("objectType", objectType));
            var shareAll = false;
            var readWrite = 0;
            var dt = GenericClient.ExecuteDataTable(cmd);
            // Without a share-values row the object gets ShareAll false and ReadWrite 0; if there
            // are several such rows, only the first is used.
            if (dt.Rows.Count > 0)
            {
                var row = dt.Rows[0];
                shareAll = Convert.ToBoolean(row["ShareAll"]);
                readWrite = Convert.ToInt32(row["ReadWrite"]);
            }

            // Update local object with with default share values
            query = "UPDATE " + objectTable + " SET ShareAll = @shareAll, ReadWrite = @readWrite WHERE ID = @objectId";
            cmd = new SqlCommand(query);
            cmd.Parameters.Add(new SqlParameter("shareAll", shareAll));
            cmd.Parameters.Add(new SqlParameter("readWrite", readWrite));
            cmd.Parameters.Add(new SqlParameter("objectId", objectId));
            GenericClient.ExecuteNonQuery(cmd);

            // Retrieve list of accounts with access to this object
            query = "SELECT AdminID from " + temporarySecurityTable +
                    " WHERE ID = @adminId AND ObjectType = @objectType AND TempRowIsShareValues=0";
            // Grant rows are the staged rows with TempRowIsShareValues=0, and all their AdminID
            // values are collected before any insert.
            cmd = new SqlCommand(query);
            cmd.Parameters.Add(new SqlParameter("adminId", adminIdInt));
            cmd.Parameters.Add(new SqlParameter("objectType", objectType));
            var idsWithAccess = new List<int>();
            GenericClient.ExecuteSql(connection =>
                                         {
                                             cmd.Connection = connection;
                                             return cmd;
                                         }, reader =>
                                                {
                                                    while (reader.Read())
                                                        idsWithAccess.Add(Convert.ToInt32(reader["AdminID"]));
                                                });

            // Update local object with list of administrators
            for (var i = 0; i < idsWithAccess.Count; i++)
            {
                // Each grant becomes its own INSERT carrying the object's id and partition.
                // Existing rows for the object are not removed here, and an AdminID repeated in
                // the staged rows is inserted twice.
                query = "INSERT INTO " + actualSecurityTable +
                        " (ID, AdminID, ObjectType, partitionid) VALUES ( @id, @adminID, @objectType, @partitionid)";
                cmd = new SqlCommand(query);
                cmd.Parameters.Add(new SqlParameter("id", objectId));
                cmd.Parameters.Add(new SqlParameter("adminID", idsWithAccess[i]));
                cmd.Parameters.Add(new SqlParameter("objectType", objectType));
                cmd.Parameters.Add(new SqlParameter("partitionid", partitionid));
                GenericClient.ExecuteNonQuery(cmd);
            }

            // Remove temporary security entires
            RemoveTemporarySecurityEntries(temporarySecurityTable, adminIdInt, objectType);
        }
    }
}
