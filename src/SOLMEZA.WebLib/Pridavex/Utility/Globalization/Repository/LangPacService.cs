/*
 * Looks up the display text for a base string in the current or a given language. GetLangId works
 * out the language once and caches it under a fixed RequestStorage key. It tries the user's own
 * id, then the admin defaults row for the user name, then the logon session's user row, then
 * siteParams, and finally falls back to 1. Id 666 is translated in memory by a shared
 * ArtificialLanguage instance. Any other id above 1 is looked up in one of two tables, chosen by
 * the base string's length. If anything misses, the result keeps the untranslated base string.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Pridavex.Utility.Globalization.Domain;
using System.Data;
using System.Data.SqlClient;

namespace Pridavex.Utility.Globalization.Repository
{
    /// <summary>
    /// Summary description for LangPacService.
    /// </summary>
    public class LangPacService
    {
        #region public methods
        /// <summary>
        /// Single shared instance; every call that resolves to language 666 goes through it, so it
        /// serves concurrent callers.
        /// </summary>
        static readonly ArtificialLanguage al = new ArtificialLanguage();

        /// <summary>
        /// Get the translated pack
        /// </summary>
        /// <param name="baseStr">The base string</param>
        /// <returns>The translated pack</returns>
        public static LangPac GetTranslatedString(string baseStr)
        {
            LangPac langPac = new LangPac();
            // GetLangId may touch the database on its first call, but later calls read the cached
            // value from request storage.
            langPac.LangId = LangPacService.GetLangId();
            langPac.BaseStr = baseStr;

            // Language 666 never reaches the database; the pack's Str comes entirely from the
            // in-memory artificial translation.
            if ( langPac.LangId == 666 ) 
            {
                langPac.Str = artificialLanguageString(baseStr);
                return langPac;
            }
            // A null connection string makes readLangPacTable use the DBGateway overload that
            // takes no connection string.
            return readLangPacTable( langPac, null );
        }

        /// <summary>
        /// Uses the caller's langId as is, without GetLangId's validation or caching, so an id
        /// outside 1–28 simply finds no rows and returns the base string.
        /// </summary>
        public static LangPac GetTranslationString(string baseStr, int langId, string connectionString)
        {
            LangPac langPac = new LangPac();
            langPac.LangId = langId;
            langPac.BaseStr = baseStr;

            if ( langPac.LangId == 666 ) 
            {
                langPac.Str = artificialLanguageString(baseStr);
                return langPac;
            }

            return readLangPacTable( langPac, connectionString );
        }

        public static LangPac GetTranslationString(string baseStr, string cultureCode, string connectionString)
        {
            // getLangIdFromCultureCode only yields 1, 2, 11, 12, 16 or 21, so this overload never
            // takes the 666 path. A null cultureCode throws inside the mapping.
            return readLangPacTable( new LangPac() { LangId = getLangIdFromCultureCode(cultureCode), BaseStr = baseStr }, connectionString );

        }

        #endregion

        #region private methods

        private static string artificialLanguageString(string translateString)
        {
            return al.Translate(translateString);
        }

        private static LangPac readLangPacTable(LangPac langPac, string connectionString)
        {
            // Str starts as the base string, so every miss returns the untranslated text: id 1 or
            // lower, no row, or a null or empty str column.
            langPac.Str = langPac.BaseStr;

            string tableName = "langPac";
            // Strings of up to 128 characters use langPacShort and longer ones use langPac. For
            // example, a 128-character string goes to langPacShort and a 129-character one to
            // langPac. A null BaseStr throws here.
            if (langPac.BaseStr.Length < 129) // field size in database is 128
            {
                tableName = "langPacShort";
            }

            // Language 1, and any lower id, never queries; the base string itself is the result.
            if ( langPac.LangId > 1 )
            {
                // Only the table name is spliced into the SQL, and it is one of the two fixed
                // names above; the base string and id travel as parameters.
                StringBuilder sb = new StringBuilder("SELECT str FROM ");
                sb.Append(tableName);
                sb.Append(" WHERE baseStr = @baseStr AND langId = @langId");

                Dictionary<string, object> dictionary = new Dictionary<string, object>();

                dictionary.Add("baseStr", langPac.BaseStr);
                dictionary.Add("langId", langPac.LangId);

                // The two branches differ only in which DBGateway overload runs; the row handling
                // is identical.
                if ( connectionString == null ) 
                {
                    using (DataTable dataTable = DBGateway.ExecuteStatementForDataTable(sb.ToString(), dictionary))
                    {
                        if (dataTable.Rows.Count > 0)
                        {
                            // Only the first row is used; any further rows for the same baseStr
                            // and langId are ignored.
                            DataRow dataRow = dataTable.Rows[0];
                            string ret1 = System.Convert.ToString(dataRow[0]);
                            if (!String.IsNullOrEmpty(ret1))
                            {
                                langPac.Str = ret1;
                            }
                        }
                    }
                }
                else 
                {
                    using (DataTable dataTable = DBGateway.ExecuteStatementForDataTable(sb.ToString(), connectionString, dictionary))
                    {
                        if (dataTable.Rows.Count > 0)
                        {
                            DataRow dataRow = dataTable.Rows[0];
                            string ret1 = System.Convert.ToString(dataRow[0]);
                            if (!String.IsNullOrEmpty(ret1))
                            {
                                langPac.Str = ret1;
                            }
                        }
                    }
                }
            }			
			return langPac;
        }

        /// <summary>
        /// Matches on the first two letters, ignoring case, so "fr-CA" gives 11 and "de" gives 12.
        /// Any unmatched code, such as "en-US" or "", stays 1. The prefixes are distinct, so at
        /// most one branch changes ret.
        /// </summary>
        private static int getLangIdFromCultureCode(string cultureCode)
        {
            // 1=english, 2=spanish, 11=french, 12=german, 16=italian, 21=portuguese
            int ret = 1;

            if (cultureCode.ToLower().StartsWith("de"))
            {
                ret = 12;
            }

            if (cultureCode.ToLower().StartsWith("es"))
            {
                ret = 2;
            }

            if (cultureCode.ToLower().StartsWith("fr"))
            {
                ret = 11;
            }

            if (cultureCode.ToLower().StartsWith("it"))
            {
                ret = 16;
            }

            if (cultureCode.ToLower().StartsWith("pt"))
            {
                ret = 21;
            }

            return ret;
        }

        // Get the LangId for this client / website.
        private static int? s_langId
        {
            // Reads the cached id from request storage under a fixed key. It stays null until
            // GetLangId stores a value.
            get
            {
                return (int?)RequestStorage.GetItem("LangPacService.s_langId");
            }
            set
            {
                RequestStorage.SetItem("LangPacService.s_langId", value);
            }
        }

        /// <summary>
        /// Each source is accepted only if it is 666 or passes IsValidLangId. The first accepted
        /// value wins, and 1 is the final fallback, so the returned id is always 666 or in 1–28.
        /// </summary>
        public static int GetLangId()
        {
            if (s_langId == null)
            {
                // The user's own id is the first candidate; when it is accepted, nothing is
                // written back to the user.
                int? langId = VSAContextWrapper.User.LangId;

                // 666=artificial language
                if (langId == 666 || IsValidLangId(langId))
                {
                    // set language to users langid in user's record
                }
                else
                {
                    // The admin defaults lookup replaces the rejected value; a missing row or a
                    // null column yields null, which fails the next check.
                    langId = GetLangIdFromAdminDefaultsTable(VSAContextWrapper.User.Name);

                    if (langId == 666 || IsValidLangId(langId))
                    {
                    }
                    else
                    {
                        // we check the users defaults table when we load it.
                        if (!String.IsNullOrEmpty(VSAContextWrapper.User.SessionId))
                        {
                            langId = GetLangIdFromUsersDefaultsTable(VSAContextWrapper.User.SessionId);
                        }

                        if (langId == 666 || IsValidLangId(langId))
                        {
                        }
                        else
                        {
                            langId = GetLangIdFromSiteParamsTable();

                            if ( langId == 666 || IsValidLangId(langId))
                            {
                            }
                            else
                            {
                                // Reached only when every source is missing or out of range.
                                langId = 1;
                            }
                        }
                    }
                    // langId always has a value here, because of the fallback above; the resolved
                    // id is written back onto the user.
                    VSAContextWrapper.User.LangId = langId.Value;
                }
                // Cached for later calls, so the whole lookup chain runs only while the stored
                // value is null.
                s_langId = langId;
            }
            return s_langId.Value;
        }

		/// <summary>
		/// Accepts 1 through 28 inclusive. Null, 0, negatives and 29 or more are rejected; the 666
		/// case is checked separately by the callers.
		/// </summary>
		private static bool IsValidLangId(int? langId)
		{
            if (langId.HasValue )
            {
                if ((langId > 0) && langId < 29)
                {
                    return true;
                }
            }
            return false;
		}

        private static int? GetLangIdFromAdminDefaultsTable(string vsaContextUserName)
        {
            int? result = null;
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary["adminName"] = vsaContextUserName;

            using (DataTable dataTable = DBGateway.ExecuteStatementForDataTable("SELECT langId FROM adminDefaults WHERE adminName=@adminName", dictionary))
            {
                if (dataTable.Rows.Count > 0)
                {
                    DataRow dataRow = dataTable.Rows[0];
                    if (!dataRow.IsNull(0))
                    {
                        // Unboxing with (int) needs the column to come back as an int exactly; any
                        // other numeric type throws InvalidCastException.
                        result = (int)dataRow[0];
                    }
                }
            }			
			return result;
        }

        private static int? GetLangIdFromUsersDefaultsTable(string vsaContextSessionId)
        {
            int? result = null;		
			Dictionary<string, object> dictionary = new Dictionary<string, object>();	
			dictionary["sessionId"] = vsaContextSessionId;

            // Joins the session's logon row to its user row and reads that user's language. Only
            // the first matching row is used.
            using (DataTable dataTable = DBGateway.ExecuteStatementForDataTable("SELECT u.agentLang FROM userLogon ul join users u ON ul.agentGuid = u.agentGuid WHERE ul.sessionId=@sessionId", dictionary))
            {
                if (dataTable.Rows.Count > 0)
                {
                    DataRow dataRow = dataTable.Rows[0];
                    if (!dataRow.IsNull(0))
                    {
                        result = (int)dataRow[0];
                    }
                }
            }			
			return result;
        }

        private static int? GetLangIdFromSiteParamsTable()
        {
            int? result = null;

            // siteParams is read without a filter, and only its first row's defaultLangId counts.
            using (DataTable dataTable = DBGateway.ExecuteStatementForDataTable("SELECT defaultLangId FROM siteParams"))
            {
                if (dataTable.Rows.Count > 0)
                {
                    DataRow dataRow = dataTable.Rows[0];
                    if (!dataRow.IsNull(0))
                    {
                        result = (int)dataRow[0];
                    }
                }
            }			
			return result;
        }
	    #endregion
    }
}
