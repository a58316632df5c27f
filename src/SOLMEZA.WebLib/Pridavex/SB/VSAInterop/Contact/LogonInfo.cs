using System;
using System.Data;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.DBData;
using Pridavex.SB.VSAInterop.Admin;

namespace Pridavex.SB.VSAInterop.Contact
{
    /// <summary>
    /// Provides access to the users login info
    /// </summary>
    public class LogonInfo
    {
        readonly string m_agentGuid;
        
        /// <summary>
        /// The site and session values below are read on first access and cached for the life of
        /// this instance. null, and -1 for m_forceNewPassword, mark a value not yet read.
        /// </summary>
        bool m_dataDirty = false;

        string m_userPassword;
        string m_adminName;
        string m_newHash;
        int? m_blockNameChange = null;
        int? m_passwordReuseCount = null;
        int m_forceNewPassword = -1;

        #region constructor
        /// <summary>
        /// Constructs a new LogonInfo info manager.
        /// </summary>
        /// <param name="agentGuid"></param>
        public LogonInfo(string agentGuid)
        {
            m_agentGuid = agentGuid;
            LookupLoginInfo();
        }
        #endregion

        #region properties
        /// <summary>
        /// Gets the adminName of the account related to this user
        /// </summary>
        public string AdminName
        {
            get
            {
                return m_adminName;
            }
            
            set
            {
                SetValue(value, ref m_adminName);
            }
        }

        /// <summary>
        /// Gets the old user password
        /// </summary>
        /// <remarks>The old password is stored as hash as used by the KMM login, in this case it is the machine login</remarks>
        public string UserPassword
        {
            get
            {
                return m_userPassword;
            }

            set
            {
                SetValue(value, ref m_userPassword);
            }
        }

        /// <summary>
        /// Gets or sets the new password hash.
        /// </summary>
        /// <value>The new hash.</value>
        /// <remarks>The new password hash is used by the VSA password/login system. In contrast to the magic machine hash discussed above. Note, this is out new hash for both the VSA as well as the machine login!</remarks>
        public string NewHash
        {
            get
            {
                return m_newHash;
            }

            set
            {
                SetValue(value, ref m_newHash);
            }
        }
        /// <summary>
        /// Determines whether the user requres the old password for name/password changes. Returns false if item is not found, or user is not administrative
        /// </summary>
        public bool RequiresOldPassword
        {
            get
            {
                // An empty stored password never requires the old one. Otherwise the answer comes
                // from the logged-in admin, not from the user for this agentGuid.
                if (string.IsNullOrEmpty(UserPassword))
                    return false;

                var ai = AdminInfo.GetLoggedInAdminInfo();

                return ai.IsVSAUser;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the user is a domain user (includes UserSecurity.SAML logon)
        /// </summary>
        /// <value>
        ///   <c>true</c> if the user is a domain user; otherwise, <c>false</c>.
        /// </value>
        public bool DomainLogon
        {
            get
            {
                // Only a "/" after the first character counts: "dom/user" is a domain logon,
                // "/user" is not.
                return AdminName != null && AdminName.IndexOf("/") > 0;
            }
        }
        /// <summary>
        /// Gets the explicit block any user change to name, password
        /// </summary>
        public int BlockNameChange
        {
            get
            {
                if(!m_blockNameChange.HasValue)
                {
                    string query = "SELECT IsNull(blockNameChange, 0) as blockNameChange FROM siteParams";

                    SqlCommand cmd = new SqlCommand(query);

                    DataTable tbl = GenericClient.ExecuteDataTable(cmd);

                    // A missing siteParams row means no block. Only the first row is read.
                    if (tbl.Rows.Count == 0)
                        m_blockNameChange = 0;
                    else
                        m_blockNameChange = Convert.ToInt32(tbl.Rows[0]["blockNameChange"]);
                }

                return m_blockNameChange.Value;
            }
        }
		
        /// <summary>
        /// Gets the value of the forceNewPassword flag.
        /// This only applies to the local admin for the VSA session.
        /// </summary>
        public int ForceNewPassword
        {
            get
            {
                if (m_forceNewPassword == -1)
                {
                    string query = @"
                        SELECT ISNULL(forceNewPassword,0) AS forceNewPassword
                        FROM administrators
                        WHERE sessionId = @sessionId
                    ";
                    SqlCommand cmd = new SqlCommand(query);
                    // Keyed by the current session, not by this instance's agentGuid.
                    cmd.Parameters.AddWithValue("sessionId", VSASession.GetSessionId());
                    DataTable tbl = GenericClient.ExecuteDataTable(cmd);
                    if (tbl.Rows.Count == 0)
                        m_forceNewPassword = 0;
                    else
                        m_forceNewPassword = (Int32)tbl.Rows[0]["forceNewPassword"];
                }
                return m_forceNewPassword;
            }
        }
        /// <summary>
        /// Gets the count of unique passwords before re-use is allowed.
        /// </summary>
        public int PasswordReuseCount
        {
            get
            {
                if (!m_passwordReuseCount.HasValue)
                {
                    string query = "SELECT ISNULL(passReuseCnt,0) AS passReuseCnt FROM siteParams";
                    SqlCommand cmd = new SqlCommand(query);
                    DataTable tbl = GenericClient.ExecuteDataTable(cmd);
                    if (tbl.Rows.Count == 0)
                        m_passwordReuseCount = 0;
                    else
                        m_passwordReuseCount = Convert.ToInt32(tbl.Rows[0]["passReuseCnt"]);
                }

                return m_passwordReuseCount.Value;
            } 
        }
        /// <summary>
        /// Checks whether password has been used before
        /// </summary>
        /// <param name="newPasswordHash"></param>
        public bool IsNewPassword(string newPasswordHash)
        {
            // Only the last PasswordReuseCount entries are checked, so a count of 0 yields TOP 0
            // and every password counts as new. The stored entries carry the "cover" prefix
            // written by SaveToDb, so the candidate is compared with the same prefix.
            string query = string.Format(
                @"SELECT TOP {0} adminPassword
							FROM adminPasswords
							WHERE adminId = @agentGuid
							ORDER BY eventTime DESC", PasswordReuseCount);

            SqlCommand cmd = new SqlCommand(query);
            cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));

            DataTable rows = GenericClient.ExecuteDataTable(cmd);

            bool newPassword = true;

            foreach(DataRow row in rows.Rows)
            {
                if (Convert.ToString(row["adminPassword"]) == "cover" + newPasswordHash)
                {
                    newPassword = false;
                    break;
                }
            }

            return newPassword;
        }
        #endregion
        #region methods
        /// <summary>
        /// Determines if admin name is unique
        /// </summary>
        /// <param name="newAdminName"></param>
        /// <returns></returns>
        public bool IsUniqueAdminName(string newAdminName)
        {
            // Sums the users row for this agentGuid (normally 1), administrators with this name,
            // and other users' logins with this name. The result must be at most 1. Example: no
            // other holder gives 1 and is accepted, while the name also present in administrators
            // gives 2 and is rejected.
            string query = @"
                SELECT COUNT(*) +
                (SELECT COUNT(*)
                    FROM administrators
                    WHERE adminName=@adminName) +
                (SELECT COUNT(*) 
                    FROM userlogon
                    WHERE loginName=@adminName AND CONVERT(varchar,agentGuid)!=@agentGuid)
                FROM users WHERE agentGuid=@agentGuid
            ";

            SqlCommand cmd = new SqlCommand(query);
            cmd.Parameters.AddWithValue("adminName", newAdminName);
            cmd.Parameters.AddWithValue("agentGuid", m_agentGuid);

            object result = GenericClient.ExecuteScalar(cmd);

            return Convert.ToUInt32(result) <= 1;
        }

        /// <summary>
        /// Internal value setter (sets dirty flag)
        /// </summary>
        /// <param name="value"></param>
        /// <param name="memberVariable"></param>
        private void SetValue(string value, ref string memberVariable)
        {
            if (value != memberVariable)
            {
                memberVariable = value;
                m_dataDirty = true;
            }
        }


        /// <summary>
        /// Saves the user name/password changes to the database
        /// </summary>
        public void SaveToDb()
        {
            if (m_dataDirty)
            {
                // Both hashes are stored with the "cover" prefix that LookupLoginInfo strips and
                // IsNewPassword adds. The new hash is also appended to adminPasswords so the reuse
                // check sees it. Saving clears forceNewPassword and stamps lastPasswordChange.
                string query = @"
                UPDATE userLogon 
                SET loginName=@adminName,
                    userPassword=@newMachineHash,
                    contactPassword=@newHash,
                    lastPasswordChange=CURRENT_TIMESTAMP,
                    forceNewPassword=0
                WHERE agentGuid=@agentGuid
                
                INSERT INTO adminPasswords
                (adminId,adminPassword)
                VALUES (@agentGuid,@newHash)";

                SqlCommand cmd = new SqlCommand(query);
                cmd.Parameters.AddWithValue("adminName", AdminName);
                cmd.Parameters.AddWithValue("newMachineHash", "cover" + UserPassword);
                cmd.Parameters.AddWithValue("newHash", "cover" + NewHash);
                cmd.Parameters.AddWithValue("agentGuid", m_agentGuid);

                GenericClient.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Look up the administrator and password from the GUID
        /// </summary>
        private void LookupLoginInfo()
        {
            string query = @"
                SELECT loginName as adminName, userPassword
                FROM userLogon WHERE agentGuid = @agentGuid";

            SqlCommand cmd = new SqlCommand(query);
            cmd.Parameters.AddWithValue("agentGuid", m_agentGuid);

            DataTable tbl = GenericClient.ExecuteDataTable(cmd);

            // With zero rows or several rows, name and password stay null, so RequiresOldPassword
            // and DomainLogon both return false.
            if (tbl.Rows.Count == 0)
                return;

            // prevent macvillian logons.
            if (tbl.Rows.Count > 1)
                return;

            m_adminName = Convert.ToString(tbl.Rows[0]["adminName"]);
            m_userPassword = Convert.ToString(tbl.Rows[0]["userPassword"]);
            if (m_userPassword.StartsWith("cover"))
                m_userPassword = m_userPassword.Substring("cover".Length); // stored as "cover" + hash (see SaveToDb)
        }

        #endregion
    }
}
