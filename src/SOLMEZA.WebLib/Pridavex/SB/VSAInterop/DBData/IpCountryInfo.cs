using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.DBData
{
    /// <summary>
    /// Provides geo-location by ip address
    /// </summary>
    public class IpCountryInfo
    {
        #region Constructors
        /// <summary>
        /// Only static members are used, so instances cannot be created.
        /// </summary>
        private IpCountryInfo()
        {
        }
        #endregion
        #region Public methods
        /// <summary>
        /// Gets a country name from an IP address
        /// </summary>
        /// <param name="ipAddress">The dotted quad string of the IP address</param>
        /// <returns></returns>
        public static string GetCountryFromIp(string ipAddress)
        {
            if (ipAddress == null)
                return null;

            string[] ipParts = ipAddress.Split('.');

            int octet1;
            int octet2;
            int octet3;
            int octet4;

            // Anything other than exactly four dot-separated parts, such as an IPv6 address,
            // yields null before the database is queried.
            if (ipParts.Length != 4)
                return null;

            if (!int.TryParse(ipParts[0], out octet1))
                return null;

            if (!int.TryParse(ipParts[1], out octet2))
                return null;

            if (!int.TryParse(ipParts[2], out octet3))
                return null;

            if (!int.TryParse(ipParts[3], out octet4))
                return null;

            long longIp = octet1 * (long)(256 * 256 * 256) + octet2 * (long)(256 * 256) + octet3 * (long)256 + octet4;

            // geo-locate
            string query = "SELECT fullN FROM dlMaint WHERE lowIp <= @ipCombo AND highIp >= @ipCombo";

            SqlCommand cmd = new SqlCommand(query);
            cmd.Parameters.Add(new SqlParameter("ipCombo", longIp));

            // Convert.ToString turns a null or DBNull scalar (no matching range) into an empty
            // string, which triggers the fallback below.
            string ret = Convert.ToString(GenericClient.ExecuteScalar(cmd));
            // Return the SITE PARAMS vsaCountry if the IP address is NOT found in the GEO table
            if (String.IsNullOrEmpty(ret))
            {
                query = "SELECT vsaCountry FROM siteParams";
                cmd = new SqlCommand(query);
                ret = Convert.ToString(GenericClient.ExecuteScalar(cmd));
            }
            return ret;
        }
        #endregion
    }
}
