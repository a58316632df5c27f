using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.DBData
{
    /// <summary>
    /// Static access to tempData rows keyed by tempName. Several rows may share one name, which the
    /// get, find and count methods reflect.
    /// </summary>
    public class TempData
    {
        #region Constructors
        private TempData()
        {
        }
        #endregion 

        #region Static methods
        /// <summary>
        /// Inserts a Temp Data row
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="expiresIn"></param>
        public static void InsertTempData(string name, string value, TimeSpan expiresIn)
        {
            // The expiry is computed from local time, so stored expireTemp values are local rather
            // than UTC.
            InsertTempData(name, value, DateTime.Now + expiresIn);
        }

        /// <summary>
        /// Inserts a Temp Data row
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="expires"></param>
        public static void InsertTempData(string name, string value, DateTime expires)
        {
            string query = @"INSERT INTO
							tempData (tempName, tempValue, expireTemp)
							VALUES (@tempName, @newValue, @expireTemp)";

            // The insert stores at most the first 4000 characters of value, while UpdateTempData
            // passes the value whole.
            GenericClient.ExecuteNonQuery(
                new SqlCommand(query)
                {
                    Parameters = {
                        new SqlParameter("tempName", name),
                        new SqlParameter("newValue", value.Substring(0, Math.Min(4000, value.Length))), //taken from old code, but still not sure why it is needed
                        new SqlParameter("expireTemp", expires)
                    }
                });
        }

        /// <summary>
        /// Updates a Temp Data row
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="expiresIn"></param>
        /// <returns></returns>
        public static int UpdateTempData(string name, string value, TimeSpan expiresIn)
        {
            return UpdateTempData(name, value, DateTime.Now + expiresIn);
        }

        /// <summary>
        /// Updates a Temp Data row
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="expires"></param>
        public static int UpdateTempData(string name, string value, DateTime expires)
        {
            string query = @"UPDATE tempData
							SET tempValue = @newValue, expireTemp = @expire
							WHERE tempName = @tempName";

            // Every row with this name is updated. The return value is the number of rows changed,
            // and 0 means no row has this name.
            return GenericClient.ExecuteNonQuery(
                new SqlCommand(query)
                {
                    Parameters = {
                        new SqlParameter("tempName", name),
                        new SqlParameter("newValue", value),                        
                        new SqlParameter("expire", expires)
                    }
                });
        }

        /// <summary>
        /// Updates and if not updated inserts a Temp Data entry
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="expiresIn"></param>
        /// <returns></returns>
        public static bool InsertOrUpdateTempData(string name, string value, TimeSpan expiresIn)
        {
            return InsertOrUpdateTempData(name, value, DateTime.Now + expiresIn);
        }

        /// <summary>
        /// Updates and if not updated inserts a Temp Data entry
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="expires"></param>
        /// <returns></returns>
        public static bool InsertOrUpdateTempData(string name, string value, DateTime expires)
        {
            // Updating first and inserting only when nothing matched keeps an existing name from
            // gaining another row. The result is true when a new row was inserted and false when
            // existing rows were updated.
            int affects = UpdateTempData(name, value, expires);

            if (affects == 0)
            {
                InsertTempData(name, value, expires);
            }

            return affects == 0;
        }

        /// <summary>
        /// Gets temp data entry
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static List<string> GetTempData(string name)
        {
            List<string> temps = new List<string>();

            // Values come newest first by creationDate. The list is empty when no row has this
            // name.
            SqlCommand cmd = new SqlCommand(
                "SELECT tempValue FROM tempData WHERE tempName = @name ORDER BY creationDate DESC"
                );

            cmd.Parameters.Add(new SqlParameter("name", name));

            DataTable tbl = GenericClient.ExecuteDataTable(cmd);

            foreach (DataRow row in tbl.Rows)
            {
                temps.Add(Convert.ToString(row["tempValue"]));
            }

            return temps;
        }

        /// <summary>
        /// Finds temp data entry based on like name and like value
        /// </summary>
        /// <param name="likeName">a name that can include for sureity and %</param>
        /// <param name="likeValue">a name that can include for sureity and %</param>
        /// <returns>dictionary of entry</returns>
        public static Dictionary<string, string> FindTempData(string likeName, string likeValue)
        {
            Dictionary<string, string> temps = new Dictionary<string, string>();

            SqlCommand cmd = new SqlCommand(@"SELECT tempName, tempValue FROM tempData 
												WHERE
													tempName  LIKE @likeName
												AND tempValue LIKE @likeValue
												ORDER BY creationDate DESC");

            // A null pattern becomes "%", so that condition matches any non-null column value.
            cmd.Parameters.Add(new SqlParameter("likeName", likeName ?? "%"));
            cmd.Parameters.Add(new SqlParameter("likeValue", likeValue ?? "%"));

            DataTable tbl = GenericClient.ExecuteDataTable(cmd);

            foreach (DataRow row in tbl.Rows)
            {
                string tempName = Convert.ToString(row["tempName"]);
                // Rows arrive newest first, so when a name occurs more than once the dictionary
                // keeps its most recent value.
                if (!temps.ContainsKey(tempName))
                    temps.Add(tempName, Convert.ToString(row["tempValue"]));
            }

            return temps;
        }

        /// <summary>
        /// Counts temp data
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static int CountTempData(string name)
        {
            // This counts all rows with the name, which can exceed one because InsertTempData does
            // not check for an existing name.
            return Convert.ToInt32(GenericClient.ExecuteScalar(
                new SqlCommand("SELECT COUNT(*) FROM tempData WHERE tempName=@name") { Parameters = { new SqlParameter("name", name) } }
                ));
        }

        /// <summary>
        /// Deletes a temp data entry
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static int DeleteTempData(string name)
        {
            // Removes every row with this name and returns how many were deleted.
            return GenericClient.ExecuteNonQuery
                (new SqlCommand("DELETE FROM tempData WHERE tempName=@name") { Parameters = { new SqlParameter("name", name) } });
        }
        #endregion


    }
}
