/*
 * Loads the contact name, email and phone stored for one agent GUID in the users table and writes
 * changes back. The setters and the three-argument save route through SetValue, which marks the
 * object dirty only when a value really changes. SaveToDb does nothing unless dirty; otherwise it
 * updates users and appends a translated description to configlog in one batch.
 */
using System;
using System.Data;

namespace Pridavex.SB.VSAInterop.Contact
{
    public class ContactInfo
    {
        private readonly string m_agentGuid;
        private bool m_dataDirty;
        private string m_name;
        private string m_email;
        private string m_phone;

        /// <summary>
        /// The lookup runs in the constructor, so each instance queries the database once.
        /// </summary>
        public ContactInfo(string agentGuid)
        {
            m_agentGuid = agentGuid;
            LookupContactInfo();
        }

        public string Name
        {
            get { return m_name; }
            set { SetValue(value, ref m_name); }
        }

        public string Email
        {
            get { return m_email; }
            set { SetValue(value, ref m_email); }
        }

        public string Phone
        {
            get { return m_phone; }
            set { SetValue(value, ref m_phone); }
        }

        public void SaveToDb()
        {
            // A clean object issues no SQL, so saving unchanged values writes no configlog entry.
            if (m_dataDirty)
            {
                string sql = @"
                    UPDATE users
                    SET contactName  = @contactName,
                        contactEmail = @contactEmail,
                        contactPhone = @contactPhone
                    WHERE agentGuid = @agentGuid
                    -- update the configlog too
                    INSERT INTO configlog
                    (agentGuid, eventTime, description)
                    VALUES
                    (@agentGuid, CURRENT_TIMESTAMP, @description)";

                // The log description embeds the new values through the translated format string.
                string desc = string.Format(Pridavex.Utility.Globalization.Xlate.Translate("User set the profile to Name={0}, Email={1}, Phone={2}"), m_name, m_email, m_phone);
                var cmd = new System.Data.SqlClient.SqlCommand(sql);

                cmd.Parameters.AddWithValue("contactName", m_name);
                cmd.Parameters.AddWithValue("contactEmail", m_email);
                cmd.Parameters.AddWithValue("contactPhone", m_phone);
                cmd.Parameters.AddWithValue("agentGuid", m_agentGuid);
                cmd.Parameters.AddWithValue("description", desc);

                DB.GenericClient.ExecuteNonQuery(cmd);
                // The flag is cleared only after ExecuteNonQuery returns; if it throws, the object
                // stays dirty and a later call writes again.
                m_dataDirty = false;
            }
        }

        public void SaveToDb(string name, string email, string phone)
        {
            SetValue(name, ref m_name);
            SetValue(email, ref m_email);
            SetValue(phone, ref m_phone);

            SaveToDb();
        }

        /// <summary>
        /// String != is ordinal, so a change in letter case alone still counts as a change.
        /// </summary>
        private void SetValue(string value, ref string memberVariable)
        {
            if (value != memberVariable)
            {
                memberVariable = value;
                m_dataDirty = true;
            }
        }

        private void LookupContactInfo()
        {
            const string sql = @"
                SELECT contactName,contactEmail,contactPhone
                FROM users WHERE agentGuid = @agentGuid";

            var cmd = new System.Data.SqlClient.SqlCommand(sql);
            cmd.Parameters.AddWithValue("agentGuid", m_agentGuid);
            DataTable dt = DB.GenericClient.ExecuteDataTable(cmd);
            // Only exactly one row fills the fields; zero or several rows leave all three null.
            // Convert.ToString turns NULL columns into empty strings.
            switch (dt.Rows.Count)
            {
                case 0:
                    break;

                case 1:
                    m_name = Convert.ToString(dt.Rows[0]["contactName"]);
                    m_email = Convert.ToString(dt.Rows[0]["contactEmail"]);
                    m_phone = Convert.ToString(dt.Rows[0]["contactPhone"]);
                    break;

                default:
                    break;
            }
        }
    }
}
