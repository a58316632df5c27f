/*
 * Reads the values a finished script posts to a callback page from the current HttpRequest: the
 * summary, the agent details, the script id, and script variables prefixed with 'SV_'. The outcome
 * flags come from plain substring checks on the summary, and ScriptName looks the name up in the
 * database by the parsed id.
 */
using System.Web;
using System;
using System.Globalization;

namespace Pridavex.SB.VSAInterop.AgentProcedure
{
    public class ScriptDoneActionHelper
    {
        private HttpRequest m_request;

        public ScriptDoneActionHelper(HttpRequest request)
        {
            m_request = request;
        }

        public enum ThenElse
        {
            Then,
            Else
        }

        /// <summary>
        /// Is the done script in the "then" section or the "else" section of the script?
        /// </summary>
        public ThenElse ScriptThenElse
        {
            get
            {
                if (ScriptSummary == null)
                {
                    return ThenElse.Then;
                }
                else
                {
                    // Any 'else' in the summary, in any letter case, selects Else. For example,
                    // 'Step ELSE done' gives Else, and a missing summary gives Then.
                    if (ScriptSummary.ToUpperInvariant().IndexOf("ELSE") >= 0)
                    {
                        return ThenElse.Else;
                    }
                    else
                    {
                        return ThenElse.Then;
                    }
                }
            }
        }

        public string ScriptSummary
        {
            get { return m_request["scriptSummary"]; }
        }

        public string AgentGuid
        {
            get { return m_request["agentGuid"]; }
        }

        public string AgentName
        {
            get { return m_request["agentName"]; }
        }

        public long ScriptId
        {
            get
            {
                long lId;
                // Missing or non-numeric text yields 0 instead of throwing.
                if (!long.TryParse(m_request["scriptId"], out lId))
                {
                    return 0;
                }
                return lId;
            }
        }

        public string ScriptName
        {
            get
            {
                // Runs a database query on every read, with no caching.
                return Script.GetScriptNameFromId(ScriptId);
            }
        }

        public bool Failed
        {
            get
            {
                // Any 'fail' substring, in any letter case, marks failure. An empty or missing
                // summary counts as success, so Succeeded is then true.
                return (!string.IsNullOrEmpty(ScriptSummary)) && ScriptSummary.ToLower(CultureInfo.InvariantCulture).Contains("fail");
            }
        }

        public bool Succeeded
        {
            get
            {
                return !Failed;
            }
        }

        public string ValueFor(string variableName)
        {
            // The HttpRequest indexer searches the query string, form, cookies and server
            // variables, so asking for 'x' reads 'SV_x' from whichever of them holds it.
            return m_request["SV_" + variableName];
        }

        /// <summary>
        /// Same as ValueFor(variableName), but safe in case an invalid variableName is passed in.
        /// 
        /// This is needed due to a problem in ASP.NET with intercepting querystrings that are not XML valid.
        /// </summary>
        /// <param name="variableName"></param>
        /// <returns></returns>
        public string SafeValueFor(string variableName)
        {
            try
            {
                string val = ValueFor(variableName);
                // Returns an empty string both for a missing variable and when reading the request
                // throws HttpException.
                return (val == null) ? "" : val;
            }
            catch (HttpException)
            {
                return "";
            }
        }
    }
}
