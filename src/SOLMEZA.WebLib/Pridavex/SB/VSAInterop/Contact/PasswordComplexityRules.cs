/*
 * Reads the site's password rules from siteParams once, in the constructor, and exposes them as
 * read-only values.
 */
using System;
using System.Data;

namespace Pridavex.SB.VSAInterop.Contact
{
    public class PasswordComplexityRules
    {
        private int     m_minimumPasswordLength;
        private bool    m_requireMixedCase;
        private bool    m_requireAlphaNumeric;
        private bool    m_requireNonAlphaNumeric;

        public PasswordComplexityRules()
        {
            // ISNULL maps a missing setting to 0, which means no minimum length and no
            // requirement.
            string sql = @"
                    SELECT 
                        ISNULL(minPassLength, 0) AS minPassLength,
                        ISNULL(mixedCase, 0) AS mixedCase,
                        ISNULL(alphaNum, 0) AS alphaNum,
                        ISNULL(nonAlphaNum, 0) AS nonAlphaNum
                    FROM siteParams";

            var cmd = new System.Data.SqlClient.SqlCommand(sql);
            DataTable dt = DB.GenericClient.ExecuteDataTable(cmd);
            // With no siteParams row, the fields keep their defaults: length 0 and every flag
            // false.
            if (dt.Rows.Count == 0)
                return;

            // Only the first row is used; a flag is on for any value above zero, so 2 gives true
            // and -1 gives false.
            m_minimumPasswordLength = Convert.ToInt32(dt.Rows[0]["minPassLength"]);
            m_requireMixedCase = Convert.ToInt32(dt.Rows[0]["mixedCase"]) > 0;
            m_requireAlphaNumeric = Convert.ToInt32(dt.Rows[0]["alphaNum"]) > 0;
            m_requireNonAlphaNumeric = Convert.ToInt32(dt.Rows[0]["nonAlphaNum"]) > 0;
        }

        public int MinimumPasswordLength
        {
            get { return m_minimumPasswordLength; }
        }

        public bool RequireMixedCase
        {
            get { return m_requireMixedCase; }
        }

        public bool RequireAlphaNumeric
        {
            get { return m_requireAlphaNumeric; }
        }

        public bool RequireNonAlphaNumeric
        {
            get { return m_requireNonAlphaNumeric; }
        }
    }
}
