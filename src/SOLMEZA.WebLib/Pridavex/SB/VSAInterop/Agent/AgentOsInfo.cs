/*
 * Reads an agent's OS description, OS type code and current login name, and classifies them into
 * typed values: operating-system family, Windows version, and Mac OS X version and edition. An
 * instance is built either from the database by agent GUID through the constructor, or from raw
 * strings through BuildFromInfoAndType. The constructor wraps any failure other than
 * GetAgentOsInfoFailed in that type. Both paths normally end in ParseInfoAndType, which derives
 * the typed fields that the Is properties and GetAgentPathSeparator read. When the database has no
 * row, the strings become empty and parsing is skipped, so the family stays Unknown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.Agent
{
	public class AgentOsInfo
	{
		public AgentOsInfo(string agentGuid)
		{
			try
			{
                GetAgentOsInfo(agentGuid);
			}
			catch (GetAgentOsInfoFailed)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new GetAgentOsInfoFailed(agentGuid, ex);
			}
		}

        /// <summary>
        /// Lets BuildFromInfoAndType and derived classes create an instance and set fields without
        /// touching the database.
        /// </summary>
        protected AgentOsInfo()
		{
		}

        public static AgentOsInfo BuildFromInfoAndType(string osInfo, string osType)
        {
            // The login name is left null here, so IsUserLoggedIn is false for instances built
            // this way.
            AgentOsInfo info = new AgentOsInfo {m_osInfo = osInfo, m_osType = osType};
            info.ParseInfoAndType();
            return info;
        }

		public string OsInfo
		{
			get { return m_osInfo; }
		}

        /// <summary>
        /// Returns the raw stored string, not trimmed or upper-cased as it is during parsing.
        /// </summary>
        [Obsolete("Use the TypeSafe AgentOsInfo.OperatingSystemType and WindowsVersion properties instead")]
		public string OsType
		{
			get { return m_osType; }
		}

        public string LoginName
        {
            get { return m_loginName; }
        }

        /// <summary>
        /// A null or empty login, or exactly "SYSTEM" (case-sensitive), counts as not logged in.
        /// </summary>
        public bool IsUserLoggedIn
        {
            get
            {
                // SYSTEM appears as current login name for machine not logged in interactively
                return !string.IsNullOrEmpty(m_loginName) && m_loginName != "SYSTEM";
            }
        }

        public OperatingSystemType OperatingSystemType { get { return m_operatingSystem; } }
        public MacOSXVersion MacOSXVersion { get { return m_macOSXVersion; } }
        public MacOSXType MacOSXType { get { return m_macOSXType; } }
        public bool IsMacOSX { get { return OperatingSystemType == OperatingSystemType.MacOSX; } }
        public bool IsMacOSXServer { get { return OperatingSystemType == OperatingSystemType.MacOSX && MacOSXType == MacOSXType.Server; } }

        public WindowsVersion WindowsVersion { get { return m_windowsVersion; } }
        /// <summary>
        /// Relies on the numeric order of the WindowsVersion enum: any Windows value below
        /// Windows2000 counts as 9x.
        /// </summary>
        public bool IsWindows9x { get { return OperatingSystemType == OperatingSystemType.Windows && WindowsVersion < WindowsVersion.Windows2000; } }
        public bool IsWindows { get { return OperatingSystemType == OperatingSystemType.Windows; } }

        public string GetAgentPathSeparator()
        {
            // The non-JavaScript form, so Windows gets a single backslash.
            return GetAgentPathSeparator(false);
        }

        /// <summary>
        /// Get the path separator for the specified agent O/S.
        /// </summary>
        /// <returns>Agent path separator.</returns>
        public string GetAgentPathSeparator(bool returnJavaScriptValue)
        {
            string separator = string.Empty;

            switch (OperatingSystemType)
            {
                case OperatingSystemType.Windows:
                    // For JavaScript output the backslash is doubled so that it survives inside a
                    // string literal.
                    separator = returnJavaScriptValue ? @"\\" : @"\";
                    break;

                case OperatingSystemType.MacOSX:
                    separator = @"/";
                    break;

                case OperatingSystemType.Linux:
                    separator = @"/";
                    break;

                default:
                    // Reached for the Unknown family, for example when no database row was found.
                    // The message reports the raw m_osType.
                    throw new UnknownPathSeparatorForOS(m_osType);
            }

            return separator;
        }

		/// <summary>
		/// The query runs only if any of the three strings is still null, so calling this again on
		/// a filled instance changes nothing.
		/// </summary>
		protected void GetAgentOsInfo(string agentGuid)
		{
			// Check if data has already been assigned
            if (m_osInfo == null || m_osType == null || m_loginName == null)
            {
                string sqlQuery;
                // For the GUID equal to KServerGuid.Value, the first siteParams row is read
                // instead, with an empty login name. The agentGuid parameter is still added, but
                // that query does not reference it.
                if (agentGuid == KServerGuid.Value)
                {
                    // special 'nomachine' agent logic
                    sqlQuery = @"
						SELECT TOP 1 osInfo, osType, '' AS loginName
							FROM siteParams";
                }
                else
                {
                    sqlQuery = @"
						SELECT osInfo, osType, loginName
							FROM userIpInfo
							WHERE agentGuid = @agentGuid";
                }
                SqlCommand sqlCommand = new SqlCommand(sqlQuery);
                sqlCommand.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                DataTable tblResults = GenericClient.ExecuteDataTable(sqlCommand);

                // With no row, the strings become empty and ParseInfoAndType is not called, so
                // OperatingSystemType stays Unknown and GetAgentPathSeparator throws.
                if (tblResults.Rows.Count == 0)
                {
                    m_osInfo = string.Empty;
                    m_osType = string.Empty;
                    m_loginName = string.Empty;
                    return;
                }

                DataRow row = tblResults.Rows[0];
                m_osInfo = Convert.ToString(row["osInfo"]);
                m_osType = Convert.ToString(row["osType"]);
                m_loginName = Convert.ToString(row["loginName"]);

                ParseInfoAndType();
            }
		}

        protected void ParseInfoAndType()
        {
            // Null-safe upper-casing, then stripping of surrounding double quotes, so a stored
            // "\"xp\"" matches "XP".
            string osType = (m_osType ?? "").ToUpperInvariant();
            osType = osType.Trim('"'); // eURL-1332

            if (osType == "MAC OS X")
            {
                m_windowsVersion = WindowsVersion.NotWindows;
                m_operatingSystem = OperatingSystemType.MacOSX;

                // Regex.Match throws on a null m_osInfo, so this branch needs it set. Example:
                // "Mac OS X Server 10.5.8" captures type "Server " and minor "5", giving Server
                // and Leopard. "Mac OS X 10.4" gives Workstation and Tiger. If there is no match,
                // edition and version keep their defaults.
                Match osInfoMatch = Regex.Match(m_osInfo, @"^Mac OS X (?<type>Server )?10\.(?<minorVersion>\d+)\.?.*$", RegexOptions.IgnoreCase);
                if (osInfoMatch.Success)
                {
                    // The optional group is empty when absent, so anything other than "server "
                    // means Workstation.
                    if (osInfoMatch.Groups["type"].Value.ToLowerInvariant() == "server ")
                    {
                        m_macOSXType = MacOSXType.Server;
                    }
                    else
                    {
                        m_macOSXType = MacOSXType.Workstation;
                    }

                    string minorVersion = osInfoMatch.Groups["minorVersion"].Value;
                    // Only minor numbers 0 through 6 map to named versions; "10.7" or "10.10"
                    // become Unknown.
                    switch (minorVersion)
                    {
                        case "0":
                            m_macOSXVersion = MacOSXVersion.Cheetah;
                            break;

                        case "1":
                            m_macOSXVersion = MacOSXVersion.Puma;
                            break;

                        case "2":
                            m_macOSXVersion = MacOSXVersion.Jaguar;
                            break;

                        case "3":
                            m_macOSXVersion = MacOSXVersion.Panther;
                            break;

                        case "4":
                            m_macOSXVersion = MacOSXVersion.Tiger;
                            break;

                        case "5":
                            m_macOSXVersion = MacOSXVersion.Leopard;
                            break;

                        case "6":
                            m_macOSXVersion = MacOSXVersion.SnowLeopard;
                            break;

                        default:
                            m_macOSXVersion = MacOSXVersion.Unknown;
                            break;
                    }
                }
            }
            else if (osType == "LINUX")
            {
                // Linux leaves m_macOSXType at its default value.
                m_windowsVersion = WindowsVersion.NotWindows;
                m_macOSXVersion = MacOSXVersion.NotMacOSX;
                m_operatingSystem = OperatingSystemType.Linux;
            }
            else
            {
                // Any type code other than Mac or Linux, including an empty string, is classified
                // as Windows. Only the exact codes below map to a version; for example "2008 R2"
                // needs exactly one space, and anything else becomes Unknown.
                m_macOSXVersion = MacOSXVersion.NotMacOSX;

                m_operatingSystem = OperatingSystemType.Windows;

                switch (osType)
                {
                    case "95":
                        m_windowsVersion = WindowsVersion.Windows95;
                        break;

                    case "98":
                        m_windowsVersion = WindowsVersion.Windows98;
                        break;

                    case "NT4":
                        m_windowsVersion = WindowsVersion.WindowsNT4;
                        break;

                    case "2000":
                        m_windowsVersion = WindowsVersion.Windows2000;
                        break;

                    case "XP":
                        m_windowsVersion = WindowsVersion.WindowsXP;
                        break;

                    case "2003":
                        m_windowsVersion = WindowsVersion.Windows2003;
                        break;

                    case "VISTA":
                        m_windowsVersion = WindowsVersion.WindowsVista;
                        break;

                    case "2008":
                        m_windowsVersion = WindowsVersion.Windows2008;
                        break;

                    case "2008 R2":
                        m_windowsVersion = WindowsVersion.Windows2008R2;
                        break;

                    case "7":
                        m_windowsVersion = WindowsVersion.Windows7;
                        break;

                    default:
                        m_windowsVersion = WindowsVersion.Unknown;
                        break;
                }
            }
        }

        /// <summary>
        /// Wraps database lookup failures; because it is nested, callers refer to it as
        /// AgentOsInfo.GetAgentOsInfoFailed.
        /// </summary>
        public class GetAgentOsInfoFailed : ApplicationException
        {
            public GetAgentOsInfoFailed(string agentGuid)
                : base("AgentGUID = '" + agentGuid + "'")
            {
            }

            public GetAgentOsInfoFailed(string agentGuid, Exception nested)
                : base("AgentGUID = '" + agentGuid + "'", nested)
            {
            }
        }
        /// <summary>
        /// Thrown by GetAgentPathSeparator when the family has no known separator.
        /// </summary>
        public class UnknownPathSeparatorForOS : Exception
        {
            public UnknownPathSeparatorForOS(string os)
                : base("Invalid OS = '" + os + "'")
            {
            }
        }

        private string m_osInfo;
        private string m_osType;
        private string m_loginName;

        /// <summary>
        /// These have no initializer, so they hold each enum's zero value until ParseInfoAndType
        /// sets them.
        /// </summary>
        private MacOSXVersion m_macOSXVersion;
        private MacOSXType m_macOSXType;
        /// <summary>
        /// Starts as Unknown so that an unparsed instance is not taken for a known family.
        /// </summary>
        private OperatingSystemType m_operatingSystem = OperatingSystemType.Unknown;

        private WindowsVersion m_windowsVersion = WindowsVersion.Unknown;
    }
}
