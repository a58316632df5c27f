// Stands in for the Hermes web service's "EventScheduler" transaction, the server side of the module's Hermes client
// (Pridavex.Utility.HermesWebService.HermesWebServiceHelpers): an HTTP listener on 127.0.0.1 that takes the client's form POST
// (payload = DataObject/DataRecord/DataField name=.. FieldValue value=.., operation, ...), stores a ScheduleAgentTask (endpoint
// task) or ScheduleAgentProc (agent procedure) as one orgCalendarSchedule row and one Hermes.Event row per agent (the agentGuid
// field, else the agents in machChecks of SessionAdminId; task data kept as sent, #GETVARGUID# included), replacing the agent's
// pending event of the same description (endpoint task) or the same script (agent procedure), and answers
// <Results><Result>orgCalendarScheduleId</Result>...</Results>, or one Result holding <SysError Message=".." />.
// Run once now (RunOnceRunNow=Y): due at once. Else the first run at the startDate/startTime fields (default now), then every
// interval of recurrenceType (SECONDS, MINUTES, HOURLY, DAILY, WEEKLY; MONTHLY/YEARLY as 30/365 days; day flags are not used).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Hermes
{
    public class EventSchedulerService : IDisposable
    {
        private static readonly Dictionary<string, KeyValuePair<string, int>> s_intervals = new Dictionary<string, KeyValuePair<string, int>>
        {
            { "SECONDS", new KeyValuePair<string, int>("recurringSecondsInterval", 1) },
            { "MINUTES", new KeyValuePair<string, int>("recurringMinutesInterval", 60) },
            { "HOURLY", new KeyValuePair<string, int>("recurringHoursInterval", 3600) },
            { "DAILY", new KeyValuePair<string, int>("recurringDaysInterval", 86400) },
            { "WEEKLY", new KeyValuePair<string, int>("recurringWeeksInterval", 604800) },
            { "MONTHLY", new KeyValuePair<string, int>("recurringMonthsInterval", 2592000) },
            { "YEARLY", new KeyValuePair<string, int>("recurringYearsInterval", 31536000) },
        };

        private readonly HttpListener m_listener = new HttpListener();

        public EventSchedulerService(int port)
        {
            m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = m_listener.GetContext(); }
                catch (Exception) { return; }
                IEnumerable<string> results;
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                        .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
                    results = Schedule(form["operation"], XDocument.Parse(form["payload"]).Descendants().Where(e => e.Name.LocalName == "DataField")
                        .ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Elements().First().Attribute("value"), StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    results = new[] { new XElement("SysError", new XAttribute("Message", ex.Message)).ToString() };
                }
                byte[] reply = Encoding.UTF8.GetBytes(new XElement("Results", results.Select(r => new XElement("Result", r))).ToString());
                try
                {
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); } // the caller went away: serve the next one
            }
        }

        private static List<string> Schedule(string operation, Dictionary<string, string> fields)
        {
            if (operation != "ScheduleAgentTask" && operation != "ScheduleAgentProc")
                throw new InvalidOperationException("Unknown EventScheduler operation " + operation);
            string agentGuid, value;
            bool runNow = fields.ContainsKey("RunOnceRunNow");
            DateTime start = runNow ? DateTime.Now : DateTime.Parse((fields.TryGetValue("startDate", out value) ? value : DateTime.Today.ToString("yyyy-MM-dd"))
                + " " + (fields.TryGetValue("startTime", out value) ? value : DateTime.Now.ToString("HH:mm:ss")), CultureInfo.InvariantCulture);
            if (runNow) fields["recurrenceType"] = "ONCE";
            KeyValuePair<string, int> unit;
            object interval = DBNull.Value;
            if (s_intervals.TryGetValue(fields["recurrenceType"], out unit))
                interval = (int)(decimal.Parse(fields.TryGetValue(unit.Key, out value) ? value : "1", CultureInfo.InvariantCulture) * unit.Value);

            var ids = new List<string>();
            using (var con = new SqlConnection(ADODataManager.ConnectionString))
            {
                con.Open();
                var agents = new List<decimal>();
                if (fields.TryGetValue("agentGuid", out agentGuid))
                    agents.Add(decimal.Parse(agentGuid, CultureInfo.InvariantCulture));
                else
                    using (var cmd = new SqlCommand("SELECT agentGuid FROM machChecks WHERE sessionAdminId = @adminId", con))
                    {
                        cmd.Parameters.AddWithValue("@adminId", Convert.ToInt32(fields["SessionAdminId"]));
                        using (var reader = cmd.ExecuteReader()) while (reader.Read()) agents.Add(reader.GetDecimal(0));
                    }

                // the recurrence fields named as orgCalendarSchedule columns
                var schema = new DataTable();
                new SqlDataAdapter("SELECT * FROM orgCalendarSchedule WHERE 1 = 0", con).Fill(schema);
                List<string> columns = schema.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
                    .Where(c => fields.ContainsKey(c) && c != "id" && c != "agentGuid" && c != "scriptId").ToList();

                // an agent holds one schedule per endpoint task (description) and per agent procedure: a new one replaces it
                string same = "agentGuid = @agentGuid AND " + (operation == "ScheduleAgentTask" ? "endpoint IS NOT NULL AND rowDesc = @rowDesc" : "endpoint IS NULL AND scriptId = @scriptId");
                foreach (decimal agent in agents)
                {
                    var cmd = new SqlCommand(string.Format(@"DELETE FROM orgCalendarSchedule WHERE id IN (SELECT orgCalendarScheduleId FROM Hermes.Event WHERE {2});
                        DELETE FROM Hermes.Event WHERE {2};
                        INSERT INTO orgCalendarSchedule (agentGuid, scriptId, rowDesc{0}) VALUES (@agentGuid, @scriptId, @rowDesc{1});
                        SELECT SCOPE_IDENTITY()", string.Concat(columns.Select(c => ", " + c)), string.Concat(columns.Select(c => ", @" + c)), same), con);
                    cmd.Parameters.AddWithValue("@agentGuid", agent);
                    cmd.Parameters.AddWithValue("@scriptId", fields.TryGetValue("ScriptId", out value) ? (object)Convert.ToInt32(value) : DBNull.Value);
                    cmd.Parameters.AddWithValue("@rowDesc", fields.TryGetValue("TaskRowDesc", out value) ? value : fields.TryGetValue("ScriptName", out value) ? value : (object)DBNull.Value);
                    foreach (string c in columns) cmd.Parameters.AddWithValue("@" + c, fields[c]);
                    int id = Convert.ToInt32(cmd.ExecuteScalar());

                    cmd.CommandText = @"INSERT INTO Hermes.Event (orgCalendarScheduleId, agentGuid, rowDesc, scriptId, endpoint, data, nextRunTime, intervalSeconds)
                        VALUES (@id, @agentGuid, @rowDesc, @scriptId, @endpoint, @data, @nextRunTime, @intervalSeconds)";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@endpoint", operation == "ScheduleAgentTask" ? (object)fields["TaskEndPoint"] : DBNull.Value);
                    cmd.Parameters.AddWithValue("@data", operation == "ScheduleAgentTask" ? (fields.TryGetValue("TaskData", out value) ? value : "")
                        : "<AgentProc><scriptPromptVars /></AgentProc>");
                    cmd.Parameters.Add("@nextRunTime", SqlDbType.DateTime).Value = start;
                    cmd.Parameters.AddWithValue("@intervalSeconds", interval);
                    cmd.ExecuteNonQuery();
                    ids.Add(id.ToString(CultureInfo.InvariantCulture));
                }
            }
            if (ids.Count == 0) ids.Add("0");
            return ids;
        }
    }
}
