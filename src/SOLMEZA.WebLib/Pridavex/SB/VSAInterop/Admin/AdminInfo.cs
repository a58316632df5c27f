/*
 * Works out which account the current web request belongs to and exposes that account's names and
 * display and remote-control preferences. The static lookups build AdminInfo objects from session,
 * id or name queries, and the SQL they use depends on whether the VSA version is at least 5.9.
 * When no administrator matches, they fall back to an agent-user logon that gets a negative
 * synthetic id, and Empty (ID -1) means no match. The logged-in and by-id results are cached in
 * request storage. Each instance loads its own settings on first access and keeps them in nullable
 * fields. VSASession supplies the session id these lookups depend on.
 */
namespace Pridavex.SB.VSAInterop.Admin {
using Pridavex.SB.VSAInterop.Web;

using System;

using System.Data;
using Valtania.DB.SQL;
using System.Collections.Generic;
using System.Diagnostics;
using Pridavex.Utility;
using Pridavex.SB.VSAInterop.KServer;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Data.SqlClient;


	public class AdminInfo {

		internal const string c_requestStorageKey = "LoggedInAdminInfo";
		/// <summary>
		/// Composite format for the per-id cache key; for example, adminId 42 gives
		/// "AdminInfoById42".
		/// </summary>
		internal const string c_byIdRequestStorageKey = "AdminInfoById{0}";

		private string m_fullName;
		private string m_loginName;
		/// <summary>
		/// Each nullable field stays null until its property first loads it, so the query behind it
		/// runs at most once per instance.
		/// </summary>
		private int? m_tzMinOffset;
		private int? m_tzMinOffsetFromUTC;
		private AdminTimePrefEnum? m_adminTimePref;
		private bool? m_timeFormat24;
		private int? m_agentHoverDelay;
		private int? m_currentGroupId;
		private WinVNCPrefs m_winVNCPreferences;
		private KVNCPrefs m_KVNCPreferences;
		/// <summary>
		/// Set even when no adminDefaults row exists, so a missing row leaves both flag fields at 0
		/// instead of causing the query to run again.
		/// </summary>
		private bool m_loadedRemoteControlPreferences;

		public AdminInfo() {
		}

		public AdminInfo(int id, string name, string sessionScope, string partitionId, AccountType adminType) {
			ID = id;
			Name = name;
			SessionScope = sessionScope;
			PartitionId = partitionId;
			AdminType = adminType;
		}

		/// <summary>
		/// Compares against the -1 id that Empty uses; synthetic agent-user ids are other negative
		/// numbers, so those objects still count as valid.
		/// </summary>
		public bool IsValid {
			get {
				return ID != -1;
			}
		}

		public override string ToString() {
			if (ID != -1) {
				return string.Format("{0} {1} [{2}]", AdminType, Name, ID);
			}
			return "Admin.Empty [-1]";
		}

		public virtual string Name {
			get;
			private set;
		}

		public virtual string FullName {
			get {
				// Only administrator accounts on 5.9 or later are looked up; the names are trimmed
				// so that a missing first or last name leaves no stray space, and Name is the
				// fallback.
				if (string.IsNullOrEmpty(m_fullName)) {
					if (VSAVersion.GetVSAVersion() >= new Version(5, 9)) {
						if (AdminType == AccountType.StandardAdmin || AdminType == AccountType.MasterAdmin) {
							string sql = "SELECT firstName, lastName FROM administrators WHERE adminName = @adminName;";
							DataTable table = SQLClientExecute.FillOperation(sql, new SQLParams{ { "adminName", Name } });
							if (table.Rows.Count > 0) {
								m_fullName = (Convert.ToString(table.Rows[0]["firstName"]) + " " + Convert.ToString(table.Rows[0]["lastName"])).Trim();
							}
						}
					}
					if (string.IsNullOrEmpty(m_fullName)) {
						m_fullName = Name;
					}
				}
				return m_fullName;
			}
		}

		public virtual string LoginName {
			get {
				// For agent users, Name holds the agent GUID, so the login name comes from
				// userLogon; administrators log in under Name itself.
				if (IsVSAUser) {
					if (string.IsNullOrEmpty(m_loginName)) {
						string sql = "SELECT loginName FROM userLogon WHERE agentGuid = @agentGuid";
						m_loginName = SQLClientExecute.ScalarOperation<string>(sql, new SQLParams{ { "agentGuid", Name } });
					}
					return m_loginName;
				}
				return Name;
			}
		}

		public bool IsMaster {
			get {
				return AdminType == AccountType.MasterAdmin;
			}
		}

		public bool IsVSAUser {
			get {
				return AdminType == AccountType.RemoteVSAUserLogin || AdminType == AccountType.LocalVSAUserLogin;
			}
		}

		public virtual AccountType AdminType {
			get;
			internal set;
		}

		public virtual int ID {
			get;
			private set;
		}

		public virtual string SessionScope {
			get;
			private set;
		}

		public virtual string PartitionId {
			get;
			private set;
		}

		public virtual int TimeZoneOffset {
			get {
				if (!m_tzMinOffset.HasValue) {
					// Agent users keep their offset in userLogon, keyed by GUID; administrators
					// keep theirs in adminDefaults. A NULL column reads as 0.
					if (IsVSAUser) {
						string sql = "SELECT ISNULL(tzMinOffset, 0) FROM userLogon WHERE agentGuid = @agentGuid";
						m_tzMinOffset = SQLClientExecute.ScalarOperation<int>(sql, new SQLParams{ { "agentGuid", Name } });
					} else {
						string sql = "SELECT ISNULL(tzMinOffset, 0) FROM adminDefaults WHERE adminName = @adminName";
						m_tzMinOffset = SQLClientExecute.ScalarOperation<int>(sql, new SQLParams{ { "adminName", Name } });
					}
				}
				return m_tzMinOffset.Value;
			}
		}

		public virtual int TimeZoneOffsetFromUTC {
			get {
				if (!m_tzMinOffsetFromUTC.HasValue) {
					if (IsVSAUser) {
						// Not cached for agent users: it adds the server's own UTC offset to the
						// stored offset. For example, a server at UTC+2 gives -120, and a stored
						// 30 gives -90.
						return TimeZoneOffset + (int)Math.Round((DateTime.UtcNow - DateTime.Now).TotalMinutes);
					}
					string sql = "SELECT ISNULL(tzClientMinOffset, 0) FROM adminDefaults WHERE adminName = @adminName";
					m_tzMinOffsetFromUTC = SQLClientExecute.ScalarOperation<int>(sql, new SQLParams{ { "adminName", Name } });
				}
				return m_tzMinOffsetFromUTC.Value;
			}
		}

		public virtual AdminTimePrefEnum AdminTimePref {
			get {
				if (!m_adminTimePref.HasValue) {
					if (IsVSAUser) {
						// Agent users always get Browser, and that value is not written to the
						// cache field.
						return AdminTimePrefEnum.Browser;
					}
					string sql = "SELECT ISNULL(adminTimePref, 0) FROM adminDefaults WHERE adminName = @adminName";
					m_adminTimePref = SQLClientExecute.ScalarOperation<AdminTimePrefEnum>(sql, new SQLParams{ { "adminName", Name } });
				}
				return m_adminTimePref.Value;
			}
		}

		public virtual bool TimeFormat24 {
			get {
				if (!m_timeFormat24.HasValue) {
					// With no HTTP context, false is returned and nothing is cached, so a later
					// call with a context still reads the file.
					if (HttpContextProvider.Context == null) {
						return false;
					}
					// Only the first line of the file is checked, and it must match "<% time24 =
					// true; %>" or the false form exactly; any other text gives false.
					string path = HttpContextProvider.Context.Server.MapPath("/inc/timeFmt.txt");
					// FileShare.ReadWrite lets this read succeed while another process has the
					// file open for writing.
					using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
						using (StreamReader reader = new StreamReader(stream)) {
							string line = reader.ReadLine();
							Regex regex = new Regex("\\<\\% time24 = (?<trueOrFalse>true|false)\\; \\%\\>");
							Match match = regex.Match(line);
							if (match.Success && !string.IsNullOrEmpty(match.Groups["trueOrFalse"].Value)) {
								m_timeFormat24 = match.Groups["trueOrFalse"].Value == "true";
							} else {
								m_timeFormat24 = false;
							}
						}
					}
				}
				return m_timeFormat24.Value;
			}
		}

		public virtual int AgentHoverDelay {
			get {
				if (!m_agentHoverDelay.HasValue) {
					if (IsVSAUser) {
						// Agent users get a fixed 500 without caching; for administrators a NULL
						// column also falls back to 500.
						return 500;
					}
					string sql = "SELECT ISNULL(agentHoverDelay, 500) FROM adminDefaults WHERE adminName = @adminName";
					m_agentHoverDelay = SQLClientExecute.ScalarOperation<int>(sql, new SQLParams{ { "adminName", Name } });
				}
				return m_agentHoverDelay.Value;
			}
		}

		public string DateTimeFormatString {
			get {
				// A 24-hour setting gives "H:mm:ss dd-MMM-yy"; a 12-hour setting gives "h:mm:ss tt
				// dd-MMM-yy".
				StringBuilder builder = new StringBuilder();
				builder.Append(TimeFormat24 ? "H" : "h");
				builder.Append(":mm:ss ");
				if (!TimeFormat24) {
					builder.Append("tt ");
				}
				builder.Append("dd-MMM-yy");
				return builder.ToString();
			}
		}

		public string DateTimeFormatStringForExt {
			get {
				StringBuilder builder = new StringBuilder();
				// Uses different letter codes from the .NET string: "G:i:s d-M-y" for 24-hour or
				// "g:i:s a d-M-y" for 12-hour.
				builder.Append(TimeFormat24 ? "G" : "g");
				builder.Append(":i:s ");
				if (!TimeFormat24) {
					builder.Append("a ");
				}
				builder.Append("d-M-y");
				return builder.ToString();
			}
		}

		public string ShortTimeFormatStringForExt {
			get {
				StringBuilder builder = new StringBuilder();
				// Gives "G:i " or "g:i a ", and both end with a trailing space.
				builder.Append(TimeFormat24 ? "G" : "g");
				builder.Append(":i ");
				if (!TimeFormat24) {
					builder.Append("a ");
				}
				return builder.ToString();
			}
		}

		public virtual int CurrentGroupId {
			get {
				if (!m_currentGroupId.HasValue) {
					// Keyed by the current request's session id, not by this instance's ID, so it
					// reflects the group chosen in the active session.
					string sql = "SELECT adminGroupId FROM appSession WHERE appSessionId = @appSessionId";
					m_currentGroupId = SQLClientExecute.ScalarOperation<int>(sql, new SQLParams{ { "appSessionId", VSASession.GetSessionId() } });
				}
				return m_currentGroupId.Value;
			}
		}

		public virtual WinVNCPrefs WinVNCPreferences {
			get {
				LoadRemoteControlPreferences();
				return m_winVNCPreferences;
			}
		}

		public virtual KVNCPrefs KVNCPreferences {
			get {
				LoadRemoteControlPreferences();
				return m_KVNCPreferences;
			}
		}

		/// <summary>
		/// One query fills both flag sets. Each property calls this first, and the flag makes later
		/// calls return without querying.
		/// </summary>
		private void LoadRemoteControlPreferences() {
			if (!m_loadedRemoteControlPreferences) {
				string sql = @"SELECT TOP 1
									ISNULL(vncFlags,0) AS vncFlags,
									ISNULL(kVncFlags,0) AS kVncFlags
								FROM adminDefaults
								WHERE adminName = @adminName";
				DataTable table = SQLClientExecute.FillOperation(sql, new SQLParams{ { "adminName", Name } });
				if (table.Rows.Count > 0) {
					// Raw integers are cast to flag sets; for example, 5 becomes LimitTo64Colors |
					// ViewOnlyMode.
					m_winVNCPreferences = (WinVNCPrefs)Convert.ToInt32(table.Rows[0]["vncFlags"]);
					m_KVNCPreferences = (KVNCPrefs)Convert.ToInt32(table.Rows[0]["kvncFlags"]);
				}
				m_loadedRemoteControlPreferences = true;
			}
		}

		public static AdminInfo GetLoggedInAdminInfo() {
			// Empty is cached as well, since it is not null, so a request without a login queries
			// only once.
			AdminInfo info = (AdminInfo)RequestStorage.GetItem(c_requestStorageKey);
			if (info == null) {
				info = GetLoggedInAdminInfo(VSASession.GetSessionId());
				RequestStorage.SetItem(c_requestStorageKey, info);
			}
			return info;
		}

		public static AdminInfo GetLoggedInAdminInfo(long sessionId) {
			// Session 0 returns Empty unless a debugger is attached; with a debugger and session
			// 0, the query has no WHERE clause and takes the first row returned.
			if (sessionId == 0L && !Debugger.IsAttached) {
				return Empty;
			}
			string sql;
			// On 5.9 or later, the session row drives the join and supplies the partition and
			// scope; older schemas filter the administrators join on a session column instead.
			if (VSAVersion.GetVSAVersion() >= new Version(5, 9)) {
				sql = @"	SELECT s.adminId, a.adminName, a.adminType, a.lastAdminScopeStr, s.partitionStr
							FROM appSession s
							LEFT OUTER JOIN adminIdTab ai ON s.adminId = ai.adminId
							LEFT OUTER JOIN administrators a ON a.adminName = ai.adminName";
			} else {
				sql = @"	SELECT ai.adminId, a.adminName, a.adminType
							FROM administrators a 
							LEFT OUTER JOIN adminIdTab ai ON a.adminName = ai.adminName";
			}
			bool filterBySession = !Debugger.IsAttached || sessionId != 0L;
			if (filterBySession) {
				if (VSAVersion.GetVSAVersion() >= new Version(5, 9)) {
					sql += " WHERE s.appSessionId = @sessionId";
				} else {
					sql += " WHERE sessionId = @sessionId";
				}
			}
			SQLParams sqlParams = new SQLParams();
			if (filterBySession) {
				sqlParams["sessionId"] = sessionId;
			}
			string partitionId;
			// partitionId is taken from the administrator query so that the agent-user fallback
			// below can reuse it.
			AdminInfo info = GetAdminInfoFromQuery(sql, sqlParams, out partitionId);
			if (info.IsValid) {
				return info;
			}
			// Reached when no administrator id matched; the session is then checked against
			// agent-user logons.
			sql = @"SELECT CONVERT(varchar(26), agentGuid) AS agentGuidStr, logonId
						FROM userLogon WHERE sessionId = @sessionId";
			DataTable table = SQLClientExecute.FillOperation(sql, sqlParams);
			if (table.Rows.Count > 0) {
				DataRow row = table.Rows[0];
				string agentGuid = Convert.ToString(row["agentGuidStr"]);
				int fakeAdminId = GenerateFakeAdminIdFromGuid(agentGuid);
				// A logonId of "icon" marks a local logon; any other value is treated as remote.
				bool isLocalLogon = "icon" == Convert.ToString(row["logonId"]);
				return new AdminInfo(fakeAdminId, agentGuid, null, partitionId, isLocalLogon ? AccountType.LocalVSAUserLogin : AccountType.RemoteVSAUserLogin);
			}
			return Empty;
		}

		/// <summary>
		/// Sums the character codes of the GUID written twice, then negates the sum. For example,
		/// "12" becomes "1212", which sums to 49+50+49+50=198 and gives -198. The doubled sum is
		/// always even, so the result is never -1 and never clashes with Empty.
		/// </summary>
		protected static int GenerateFakeAdminIdFromGuid(string agentGuid) {
			string doubled = agentGuid + agentGuid;
			int sum = 0;
			for (int i = 0; i < doubled.Length; i++) {
				sum += doubled[i];
			}
			return -1 * sum;
		}

		public static AdminInfo GetAdminInfoById(int adminId) {
			string key = string.Format(c_byIdRequestStorageKey, adminId);
			AdminInfo info = (AdminInfo)RequestStorage.GetItem(key);
			if (info == null) {
				info = GetAdminInfoByIdWorker(adminId);
				// Only positive ids are cached, so lookups for 0 or a negative id query again on
				// every call.
				if (adminId > 0) {
					RequestStorage.SetItem(key, info);
				}
			}
			return info;
		}

		protected static AdminInfo GetAdminInfoByIdWorker(int adminId) {
			string sql;
			if (VSAVersion.GetVSAVersion() >= new Version(5, 9)) {
				sql = @"	SELECT ai.adminId, a.adminName, adminType, a.lastAdminScopeStr, a.partitionStr
							FROM administrators a
							LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName
							WHERE adminId = @adminId";
			} else {
				sql = @"	SELECT ai.adminId, a.adminName, adminType
							FROM administrators a
							LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName
							WHERE adminId = @adminId";
			}
			return GetAdminInfoFromQuery(sql, new SQLParams{ { "adminId", adminId } });
		}

		public static AdminInfo GetAdminInfoByName(string adminName) {
			string sql;
			if (VSAVersion.GetVSAVersion() >= new Version(5, 9)) {
				sql = @"	SELECT ai.adminId, a.adminName, a.adminType, a.lastAdminScopeStr, a.partitionStr
							FROM administrators a
							LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName
							WHERE a.adminName = @adminName";
			} else {
				sql = @"	SELECT ai.adminId, a.adminName, a.adminType
							FROM administrators a
							LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName
							WHERE a.adminName = @adminName";
			}
			return GetAdminInfoFromQuery(sql, new SQLParams{ { "adminName", adminName } });
		}

		protected static AdminInfo GetAdminInfoFromQuery(string sql, Dictionary<string, object> sqlParams) {
			string partitionId;
			return GetAdminInfoFromQuery(sql, sqlParams, out partitionId);
		}

		protected static AdminInfo GetAdminInfoFromQuery(string sql, Dictionary<string, object> sqlParams, out string partitionId) {
			// Legacy schemas have no scope or partition columns, so the fixed values "0" and "1"
			// stand in, matching Empty.
			bool isLegacyVersion = VSAVersion.GetVSAVersion() < new Version(5, 9);
			partitionId = null;
			DataTable table = SQLClientExecute.FillOperation(sql, (SQLParams)sqlParams);
			if (table.Rows.Count > 0) {
				DataRow row = table.Rows[0];
				string sessionScope = isLegacyVersion ? "0" : Convert.ToString(row["lastAdminScopeStr"]);
				partitionId = isLegacyVersion ? "1" : Convert.ToString(row["partitionStr"]);
				// A NULL or 0 adminId means the joined administrator row is missing; the out
				// partitionId is still set from the row.
				int adminId = row["adminId"] == DBNull.Value ? 0 : Convert.ToInt32(row["adminId"]);
				if (adminId == 0) {
					return Empty;
				}
				string adminName = Convert.ToString(row["adminName"]);
				// adminType is parsed from its text form, so a stored number such as "2" becomes
				// MasterAdmin.
				AccountType adminType = (AccountType)Enum.Parse(typeof(AccountType), Convert.ToString(row["adminType"]));
				return new AdminInfo(adminId, adminName, sessionScope, partitionId, adminType);
			}
			return Empty;
		}

		/// <summary>
		/// The shared no-match result; its ID -1 is what IsValid and ToString test for.
		/// </summary>
		public static AdminInfo Empty = new AdminInfo(-1, "", "0", "1", AccountType.StandardAdmin);

		public enum AccountType {
			/// <summary>
			/// The negative values are for agent-user logons, which have no administrators row.
			/// </summary>
			RemoteVSAUserLogin = -2,
			LocalVSAUserLogin = -1,
			DisabledAdmin = 0,
			StandardAdmin = 1,
			MasterAdmin = 2,
		}

		public enum AdminTimePrefEnum {
			Browser = 0,
			VSA = 1,
			Fixed = 2,
		}

		[Flags]
		public enum KVNCPrefs {
			LimitTo64Colors = 1,
			DefaultToFullScreen = 2,
			ViewOnlyMode = 4,
			HideTrayIcon = 8,
		}

		[Flags]
		public enum WinVNCPrefs {
			LimitTo64Colors = 1,
			DefaultToFullScreen = 2,
			ViewOnlyMode = 4,
			HideTrayIcon = 8,
		}
	}

	public class VSASession {

		/// <summary>
		/// Takes the first source that gives text: the last 8 characters of apiLogonGuid (used only
		/// when it is longer than 8), then the sessionId cookie, then the sessionId request
		/// parameter. For example, "abcdefgh12345678" gives 12345678. Returns 0 when none is
		/// present.
		/// </summary>
		public static int GetSessionId()
		{
			string sessionIdText = null;
			//first try the request parameter apiLogonGuid, set by client applications from the restful call
			if (HttpContextProvider.Context != null && HttpContextProvider.Context.Request != null) {
				string sessionGuid = HttpContextProvider.Context.Request["apiLogonGuid"];
				if (sessionGuid != null && sessionGuid.Length > 8) {
					// if not empty, take the last 8 characters.
					sessionIdText = sessionGuid.Substring(sessionGuid.Length - 8);
				}
			}
			//then the cookie
			if (sessionIdText == null) {
				sessionIdText = Browser.CookieManager.GetCookieValue("sessionId");
			}
			//then the request parameter
			if (sessionIdText == null && HttpContextProvider.Context != null && HttpContextProvider.Context.Request != null) {
				sessionIdText = HttpContextProvider.Context.Request["sessionId"];
			}
			if (sessionIdText == null) {
			return 0;
			}
			int value;
			if (Int32.TryParse(sessionIdText, out value)) {
				return value;
			}
			// Avoid possible SQL injection
            HttpContextProvider.Context.Response.Write("{ \"success\": false, \"msg\": \"Invalid SessionId\" }");
            HttpContextProvider.Context.Response.End();
			return 0;
		}

        public static int GetMilliSecondUntilSessionExpires() {
            // Gives -1 when no appSession row or expiration exists; a session that has already
            // expired gives a negative difference. The session id is passed under the parameter
            // name adminId.
            string sql = @"
                DECLARE @milliSecondUntilSessionExpires int

                SELECT @milliSecondUntilSessionExpires = DATEDIFF(MS, CURRENT_TIMESTAMP, sessionexpiration)
                FROM appsession
                WHERE appSessionId = @adminId

                IF (@milliSecondUntilSessionExpires IS NULL)
                    SELECT @milliSecondUntilSessionExpires = -1

                SELECT @milliSecondUntilSessionExpires";

            return SQLClientExecute.ScalarOperation<int>(sql, new SQLParams{ { "adminId", GetSessionId() } });
        }

        public static uint GetSessionExpirationTimeInSeconds() {
            // A NULL sessionPeriod counts as 1800 seconds.
            const string sql = @"	SELECT
											ISNULL(sessionPeriod, 1800)
										FROM
											siteParams";
            return SQLClientExecute.ScalarOperation<uint>(sql);
        }
	}
} // -- end namespace Pridavex.SB.VSAInterop.Admin
// -- end file Interop.VSA/Admin/AdminInfo.cs
