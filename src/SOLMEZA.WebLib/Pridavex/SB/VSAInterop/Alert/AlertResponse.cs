/*
 * Holds the actions for one alert registration and agent (alarm, ticket, email list, script to run
 * and its target agent), loaded lazily by the subclass's Load the first time a getter runs.
 * Getters gate dependent values: the email list is empty unless email is on and the list is
 * non-empty, and the script id and target are 0 and empty unless the script flag is on and the id
 * is non-zero. Alert obtains an instance through the Provider delegate. Static loads nothing, so
 * its values come only from the setters; TableBasedAlertResponse reads them from a row of a named
 * table.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Data;
using Valtania.DB.SQL;

namespace Pridavex.SB.VSAInterop.Alert
{
    public abstract class AlertResponse
    {
        public delegate AlertResponse Provider(int alertRegistrationId, string agentGuid);

        private string m_agentGuid;
        private int m_alertRegistrationId;
        /// <summary>
        /// Set only after Load returns, so if Load throws, the next getter tries again.
        /// </summary>
        private bool m_loaded;

        public abstract void Load();

        public AlertResponse(int alertRegistrationId, string agentGuid)
        {
            m_alertRegistrationId = alertRegistrationId;
            m_agentGuid = agentGuid;
        }

        public int AlertRegistrationId
        {
            get { return m_alertRegistrationId;  }
        }

        public string AgentGuid
        {
            get { return m_agentGuid; }
        }

        private bool m_createAlarm;

        /// <summary>
        /// Setters do not mark the object loaded, so for a subclass whose Load assigns values, a
        /// later getter runs Load and can overwrite what was set here.
        /// </summary>
        public bool CreateAlarm
        {
            get
            {
                LoadIfNecessary();
                return m_createAlarm;
            }
            set
            {
                m_createAlarm = value;
            }
        }

        private bool m_createTicket;

        public bool CreateTicket
        {
            get
            {
                LoadIfNecessary();
                return m_createTicket;
            }
            set
            {
                m_createTicket = value;
            }
        }

        private bool m_createEmail;

        public bool CreateEmail
        {
            get
            {
                LoadIfNecessary();
                // Email counts as enabled only if the flag is set and the raw list is non-empty.
                return m_createEmail && !String.IsNullOrEmpty(m_emailToList);
            }
            set
            {
                m_createEmail = value;
            }
        }

        private string m_emailToList;

        public string EmailToListRaw
        {
            get 
            {
                LoadIfNecessary();

                if (!CreateEmail)
                {
                    return String.Empty;
                }

                return m_emailToList;
            }
        }
        /// <summary>
        /// Splits the gated raw list on commas, dropping empty entries and exact duplicates, e.g.
        /// "a,,b,a" yields a and b; names are not trimmed, so "a" and " a" stay distinct. The
        /// setter stores the raw list.
        /// </summary>
        public string EmailToList
        {
            get
            {
                Dictionary<string, int> adminsByName = new Dictionary<string, int>();

                foreach (string emailAdminName in EmailToListRaw.Split(','))
                {
                    if (!String.IsNullOrEmpty(emailAdminName))
                    {
                        adminsByName[emailAdminName] = 1; // if there are duplicates, we should just throw them out
                    }
                }

                return VSAInterop.Utilities.ListUtilities.Join(",", adminsByName.Keys);
            }
            set
            {
                m_emailToList = value;
            }
        }

        private bool m_runScript;

        public bool RunScript
        {
            get
            {
                LoadIfNecessary();
                // A script id of 0 disables the script even when the flag is set.
                return m_runScript && m_runScriptId != 0;
            }
            set
            {
                m_runScript = value;
            }
        }

        private string m_runScriptOnAgentGuid;

        public string RunScriptOnAgentGuid
        {
            get
            {
                LoadIfNecessary();

                if (!RunScript)
                {
                    return String.Empty;
                }

                // A stored "0" is treated the same as no target agent.
                if (m_runScriptOnAgentGuid == "0")
                {
                    return String.Empty;
                }

                if (String.IsNullOrEmpty(m_runScriptOnAgentGuid))
                {
                    return String.Empty;
                }

                return m_runScriptOnAgentGuid;
            }
            set
            {
                m_runScriptOnAgentGuid = value;
            }
        }
        private int m_runScriptId;

        public int RunScriptId
        {
            get
            {
                LoadIfNecessary();

                if (!RunScript)
                {
                    return 0;
                }

                return m_runScriptId;
            }
            set
            {
                m_runScriptId = value;
            }
        }
        
        /// <summary>
        /// Runs Load at most once per instance after a successful load; public so callers can force
        /// loading early.
        /// </summary>
        public void LoadIfNecessary()
        {
            if (m_loaded)
            {
                return;
            }

            Load();
            m_loaded = true;
        }

        /// <summary>
        /// Load does nothing, so the values are exactly those assigned through the setters, with
        /// defaults of false, null and 0.
        /// </summary>
        public class Static : AlertResponse
        {
            public Static(int alertRegistrationId, string agentGuid)
                : base(alertRegistrationId, agentGuid)
            {
            }

            public override void Load()
            {
            }
        }

        public class TableBasedAlertResponse : AlertResponse
        {
            /// <summary>
            /// Captures the table name so Alert can create a table-backed response for any
            /// registration and agent.
            /// </summary>
            public static AlertResponse.Provider Provider(string table)
            {
                return delegate(int aId, string agentGuid)
                {
                    return new TableBasedAlertResponse(table, aId, agentGuid);
                };
            }

            public string Table { get; set; }
            
            public TableBasedAlertResponse(string table, int alertRegistrationId, string agentGuid)
                : base(alertRegistrationId, agentGuid)
            {
                Table = table;
            }

            public override void Load()
            {
                // The table name is concatenated into the SQL text rather than passed as a
                // parameter, so only names made of word characters, dots and square brackets are
                // accepted; anything else leaves every value at its default.
                if (String.IsNullOrEmpty(Table) || !Regex.IsMatch(Table, @"^[\w\.\[\]]+$"))
                {
                    return;
                }

                string sql = @"SELECT * FROM " + Table + " WHERE agentGuid=@agentGuid AND alertRegistrationId=@aId";

                SQLParams parameters = new SQLParams();

                parameters.Add("agentGuid", AgentGuid);
                parameters.Add("aId", AlertRegistrationId);

                // Values are assigned through setters, which do not call LoadIfNecessary, so
                // filling them does not re-enter Load; if the callback runs for several rows,
                // later rows overwrite earlier ones.
                SQLClientExecute.ReaderOperation(sql, parameters,
                    delegate(DataRow row)
                    {
                        CreateAlarm = Convert.ToBoolean(row["createAlarm"]);
                        CreateTicket = Convert.ToBoolean(row["createTicket"]);
                        CreateEmail = Convert.ToBoolean(row["createEmail"]);
                        EmailToList = Convert.ToString(row["emailToList"]);
                        RunScript = Convert.ToBoolean(row["runScript"]);
                        RunScriptId = Convert.ToInt32(row["runScriptId"]);
                        RunScriptOnAgentGuid = Convert.ToString(row["runScriptOnAgentGuid"]);
                    });
            }
        }
    }
}
