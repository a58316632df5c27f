using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.Specialized;
using Pridavex.Utility.Globalization.Domain;
using Pridavex.Utility.Globalization.Repository;

namespace Pridavex.Utility.Globalization
{
    /// <summary>
    /// Translate database stored LangPack records 
    /// </summary>
    public class Xlate
    {
        /// <summary>
        /// Provides a Language map to allow language specific cultures/variations, shared database 
        /// lookup identifier and Display names - Chinese cultures (zho) changed to GetCultureInfo to zh-CN 
        /// </summary>
        private static Dictionary<int, StringDictionary> s_languageMap;
        /// <summary>
        /// Guards the one-time build of s_languageMap.
        /// </summary>
        private static readonly object s_languageMapLock = new object();


        #region MemberTranslate Methods

        static Xlate()
        {
        }

        /// <summary>
        /// Replace the tokens in a string then translate the result into the user's language
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        /// <returns>The translated string</returns>
        public static string Format(string format, params object[] args)
        {
            // The format string itself is translated before the arguments are inserted, so each
            // translation must keep the same {n} placeholders; an index beyond args throws
            // FormatException.
            return String.Format(GetStringFromDB(format), args);
        }
        
        /// <summary>
        /// Translate a base line string into human consumable data
        /// </summary>
        /// <param name="translateString">The textual string to translate</param>
        /// <returns>The translated version of the string if found or, the original string passed into this function, if not found</returns>
        public static string Translate(string translateString)
        {
            string returnVal = GetStringFromDB(translateString);
            if (returnVal == null)
                returnVal = translateString;

            return returnVal;
        }


        /// <summary>
        /// Translate extra option to escape single quotes after string found
        /// (this will prevent prevent malformed SQL queries when the string is
        /// included in a query)
        /// </summary>
        /// <param name="translateString">The textual string to translate</param>
        /// <param name="escapeSingleQuotes">Boolean indicating whether single quotes should always be escaped</param>
        /// <returns>The translated version of the string if found or, the original string passed into this function, if not found</returns>
        public static string Translate(string translateString, bool escapeSingleQuotes)
        {
            string returnVal = GetStringFromDB(translateString);

            if (returnVal == null)
            {
                // If not found in DB use the original string
                returnVal = translateString;
            }

            // If the flag is set we DO escape single quotes regardless of 
            // whether the system finds the string in the db or NOT
            // This is different than the other Translate overloaded methods
            if (escapeSingleQuotes && returnVal != null)
            {
                // "it's" becomes "it''s".
                returnVal = returnVal.Replace("'", "''");
            }


                return returnVal;
        }

        

        /// <summary>
        /// Overloaded method can be passed a specific CultureCode to get instead of using session's information 
        /// </summary>
        /// <param name="translateString"></param>
        /// <param name="cultureCode"></param>
        /// <param name="connectionString"></param>
        /// <returns>The translated version of the string</returns>
        public static string Translate(string translateString, string cultureCode, string connectionString)
        {
            // Ignores the session's language; the LangId comes from the culture code's leading two
            // letters.
            LangPac lp = LangPacService.GetTranslationString(translateString, cultureCode, connectionString);
            return lp.Str;
        }


        /// <summary>
        /// Overloaded method can be passed a specific LangId (LangPac.LangId property) to get instead of using session's information 
        /// </summary>
        /// <param name="translateString"></param>
        /// <param name="langId"></param>
        /// <param name="connectionString"></param>
        /// <returns>The translated version of the string</returns>
        public static string Translate(string translateString, int langId, string connectionString)
        {
            // 666 gives artificial-language text; 1 or less returns the string unchanged without a
            // query.
            LangPac lp = LangPacService.GetTranslationString(translateString, langId, connectionString);
            return lp.Str;
        }

        /// <summary>
        /// Format a DateTime structure into a Short Date using the current user's CultureInfo 
        /// </summary>
        /// <param name="dt"></param>
        /// <returns>The dateTime formatted to Short Date using the current user's CultureInfo</returns>
        public static string DateTimeFormat(DateTime dt)
        {
            return DateTimeFormat(dt, "d");
        }

        /// <summary>
        /// Format a DateTime structure using a format type enumeration value and the current user's CultureInfo 
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="formatType"></param>
        /// <returns>The dateTime formatted using the current user's CultureInfo</returns>
        public static string DateTimeFormat(DateTime dt, string formatType)
        {
            // Uses the specific culture, so neutral names such as "ar" in the map still resolve to
            // a full culture for formatting.
            return dt.ToString(formatType, GetSpecificCultureInfo());
        }



        public static string CurrencyFormat(Double amount)
        {
            // The currency symbol follows the user's culture, not the currency the amount is in.
            return amount.ToString("C", GetSpecificCultureInfo());
        }

        #endregion

        #region Language Management Methods
        /// <summary>
        /// Return a CultureInfo object based on the current user's LangId
        /// </summary>
        /// <returns>the CultureInfo for the current user if found, otherwise CultureInfo for "en-us"</returns>
        [Obsolete("Use GetCultureInfo with a capital G now")]
        public static CultureInfo getCultureInfo()
        {
            return GetCultureInfo();
        }

        /// <summary>
        /// Return a CultureInfo object based on the current user's LangId
        /// </summary>
        /// <returns>the CultureInfo for the current user if found, otherwise CultureInfo for "en-us"</returns>
        public static CultureInfo GetCultureInfo()
        {
            // useUserOverride false takes the culture's defaults and ignores the machine's
            // regional settings. The name may be neutral ("ar", "cs"); formatting goes through
            // GetSpecificCultureInfo.
            return new CultureInfo(GetCultureName(), false);

        }

        /// <summary>
        /// Return a specific CultureInfo object based on the current user's LangId
        /// </summary>
        /// <returns>the CultureInfo for the current user if found, otherwise CultureInfo for "en-us"</returns>
        public static CultureInfo GetSpecificCultureInfo()
        {
            string cultureName = GetCultureName();
            // Both Chinese script names become zh-CN, so LangIds 4 and 5 format alike while 6
            // keeps zh-HK.
            if (cultureName == "zh-CHS" || cultureName == "zh-CHT")
                cultureName = "zh-CN";

            return CultureInfo.CreateSpecificCulture(cultureName);
        }


        /// <summary>
        /// Provides a Language map to allow language specific cultures/variations, shared database 
        /// lookup identifier and Display names - Chinese cultures (zho) changed to GetCultureInfo to zh-CN 
        /// </summary>
        protected static Dictionary<int, StringDictionary> LanguageMap
        {
            get
            {
                // Built once, on first read, under the lock; every read takes the lock and returns
                // the same dictionary, so a change made by any caller is seen by all.
                lock (s_languageMapLock)
                {
                    if (s_languageMap == null)
                    {
                        s_languageMap = new Dictionary<int, StringDictionary>();
                        // Keys are LangIds; 1–28 is the range LangPacService.IsValidLangId
                        // accepts.
                        AddLanguageMap(1, "en-US", "EN", "English");
                        AddLanguageMap(2, "es-ES", "ES", "Spanish");
                        AddLanguageMap(3, "ar", "AR", "Arabic");
                        AddLanguageMap(4, "zh-CHS", "ZHS", "Chinese (Simplified)");
                        AddLanguageMap(5, "zh-CHT", "ZHT", "Chinese (Traditional)");
                        AddLanguageMap(6, "zh-HK", "ZHH", "Chinese (Hong Kong)");
                        AddLanguageMap(7, "cs", "CS", "Czech");
                        AddLanguageMap(8, "da", "DA", "Danish");
                        AddLanguageMap(9, "nl", "nl", "Dutch");
                        AddLanguageMap(10, "fi", "fi", "Finnish");
                        AddLanguageMap(11, "fr-FR", "FR", "French");
                        AddLanguageMap(12, "de-DE", "DE", "German");
                        AddLanguageMap(13, "el", "EL", "Greek");
                        AddLanguageMap(14, "he", "HE", "Hebrew");
                        AddLanguageMap(15, "hu", "HU", "Hungarian");
                        AddLanguageMap(16, "it-IT", "IT", "Italian");
                        AddLanguageMap(17, "ja", "JA", "Japanese");
                        AddLanguageMap(18, "KO", "KO", "Korean");
                        AddLanguageMap(19, "nb-NO", "NB", "Norwegian (Bokmål)");
                        AddLanguageMap(20, "pl", "PL", "Polish");
                        AddLanguageMap(21, "pt-BR", "PTB", "Portuguese (Brazil)");
                        AddLanguageMap(22, "pt-PT", "PTP", "Portuguese (Portugal)");
                        AddLanguageMap(23, "ru", "RU", "Russian");
                        AddLanguageMap(24, "sk", "SK", "Slovak");
                        AddLanguageMap(25, "sl", "SL", "Slovenian");
                        AddLanguageMap(26, "sv", "SV", "Swedish");
                        AddLanguageMap(27, "th", "TH", "Thai");
                        AddLanguageMap(28, "tr", "TR", "Turkish");
                        // Artificial language.
                        AddLanguageMap(666, "en-US", "EN", "Modified English (Debugging Purposes Only)");
                    }
                    return s_languageMap;
                }
            }
        }

        /// <summary>
        /// Add a language map entry for a specific language
        /// </summary>
        /// <param name="langId"></param>
        /// <param name="cultureName"></param>
        /// <param name="vsaName"></param>
        /// <param name="displayName"></param>
        protected static void AddLanguageMap(int langId, string cultureName, string vsaName, string displayName)
        {
            // Writes straight into s_languageMap, so the map must already exist; a repeated langId
            // replaces the entry.
            s_languageMap[langId] = new StringDictionary();
            // StringDictionary keys ignore case.
            s_languageMap[langId]["Culture"] = cultureName;
            s_languageMap[langId]["VSA"] = vsaName;
            s_languageMap[langId]["Display"] = displayName;
        }



        

        /// <summary>
        /// gets the culture name based on the current language id in the visiting user's session
        /// </summary>
        /// <returns>Culture Name</returns>

        public static string GetCultureName()
        {
            // Reads the request's LangId, which can query the database on the first call in a
            // request. 0 or an id missing from the map gives en-US.
            int language = LangPacService.GetLangId();

            if ((language == 0) || (!LanguageMap.ContainsKey(language)))
                return "en-US";

            StringDictionary record = LanguageMap[language];
            return record["Culture"];
        }

        /// <summary>
        /// gets the Shortened VSA Language Name for the current language based on the LangId value stored in the visiting user's session
        /// </summary>
        /// <returns>Shortened VSA Language Name</returns>

        public static string GetVSALanguageName()
        {
            int language = LangPacService.GetLangId();

            // Same fallback rule as GetCultureName, giving "EN".
            if ((language == 0) || (!LanguageMap.ContainsKey(language)))
                return "EN";

            StringDictionary record = LanguageMap[language];
            return record["VSA"];
        }


        /// <summary>
        /// gets a word description of the current users language (typically displayed in any language combo/picker controls)
        /// </summary>
        /// <returns>Language Description</returns>

        public static string GetLanguageDisplayName()
        {
            int language = LangPacService.GetLangId();

            // Same fallback rule, giving "English".
            if ((language == 0) || (!LanguageMap.ContainsKey(language)))
                return "English";

            StringDictionary record = LanguageMap[language];
            return record["Display"];
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Gets translated string from the LangPac table
        /// </summary>
        /// <param name="baseStr"></param>
        /// <returns></returns>
        private static string GetStringFromDB(string baseStr)
        {
            // Always uses the request's language; for 666 no query runs.
            LangPac lp = LangPacService.GetTranslatedString(baseStr);
            return lp.Str;
        }

        #endregion
    }
}
