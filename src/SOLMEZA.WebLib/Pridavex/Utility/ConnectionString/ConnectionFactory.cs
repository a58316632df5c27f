using System.Configuration;

namespace Pridavex.Utility.ConnectionString
{
    /// <summary>
    /// The VSA database connection string: as set, else the program's config setting
    /// &lt;appSettings&gt;&lt;add key="vsaConnectionString" value="..."/&gt;.
    /// </summary>
    public static class ConnectionFactory
    {
        private const string c_settingKey = "vsaConnectionString";

        private static string s_connectionString;

        public static string ConnectionString
        {
            get
            {
                // Only null triggers the config read: setting null makes the next get read the
                // setting again, and a missing key is re-read on every get.
                if (s_connectionString == null)
                {
                    s_connectionString = ConfigurationManager.AppSettings[c_settingKey];
                }
                return s_connectionString;
            }
            set
            {
                s_connectionString = value;
            }
        }
    }
}
