// Stands in for the Hermes scheduler: runs the due endpoint events of Hermes.Event (one row per agent) in the endpoint
// tasks of the plugin assemblies, and records each run in Hermes.EventLog.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Hermes
{
    public class EventRunner
    {
        private readonly List<Type> m_tasks = new List<Type>();

        public EventRunner(IEnumerable<string> pluginPaths)
        {
            foreach (string path in pluginPaths)
                m_tasks.AddRange(Assembly.LoadFrom(path).GetTypes().Where(t => !t.IsAbstract && typeof(TransactionPluginBase).IsAssignableFrom(t)));
        }

        // endpoint "<Conduit>.<Plugin>.<Class>" is the task class "<any namespace>.<Plugin>.<Class>"
        public TransactionPluginBase CreateTask(string endpoint)
        {
            string name = "." + endpoint.Substring(endpoint.IndexOf('.') + 1);
            Type type = m_tasks.FirstOrDefault(t => ("." + t.FullName).EndsWith(name));
            if (type == null) throw new InvalidOperationException("No task for endpoint " + endpoint);
            object prototype = Activator.CreateInstance(type);
            return (TransactionPluginBase)type.GetMethod("CreateInstance").Invoke(prototype, null);
        }

        public int RunDueEvents()
        {
            DateTime now = DateTime.Now;
            var due = new DataTable();
            using (var con = new SqlConnection(ADODataManager.ConnectionString))
            {
                var cmd = new SqlCommand(@"SELECT id, agentGuid, endpoint, data, nextRunTime, intervalSeconds FROM Hermes.Event
                    WHERE endpoint IS NOT NULL AND nextRunTime <= @now ORDER BY nextRunTime", con);
                cmd.Parameters.AddWithValue("@now", now);
                new SqlDataAdapter(cmd).Fill(due);
            }
            foreach (DataRow row in due.Rows)
            {
                string agentGuid = Convert.ToString(row["agentGuid"]);
                bool ok = false;
                string errors;
                try
                {
                    TransactionPluginBase task = CreateTask((string)row["endpoint"]);
                    task.hermes.MTTransaction.Request.Data = Convert.ToString(row["data"]).Replace("#GETVARGUID#", agentGuid);
                    ok = task.Process();
                    errors = string.Join("\n", task.SystemErrors);
                }
                catch (Exception ex) { errors = ex.ToString(); }

                object next = DBNull.Value;
                if (row["intervalSeconds"] != DBNull.Value && Convert.ToInt32(row["intervalSeconds"]) > 0)
                {
                    DateTime t = Convert.ToDateTime(row["nextRunTime"]);
                    while (t <= now) t = t.AddSeconds(Convert.ToInt32(row["intervalSeconds"]));
                    next = t;
                }
                Execute(@"UPDATE Hermes.Event SET nextRunTime = @next WHERE id = @id;
                    INSERT INTO Hermes.EventLog (eventId, agentGuid, runTime, success, errors) VALUES (@id, @agentGuid, @now, @ok, @errors)",
                    new SqlParameter("@next", SqlDbType.DateTime) { Value = next }, new SqlParameter("@id", row["id"]),
                    new SqlParameter("@agentGuid", agentGuid), new SqlParameter("@now", now), new SqlParameter("@ok", ok),
                    new SqlParameter("@errors", errors));
                Console.WriteLine("{0} event {1} {2} agent {3}: {4}", now, row["id"], row["endpoint"], agentGuid, ok ? "done" : "failed " + errors);
            }
            return due.Rows.Count;
        }

        private static void Execute(string sql, params SqlParameter[] ps)
        {
            using (var con = new SqlConnection(ADODataManager.ConnectionString))
            using (var cmd = new SqlCommand(sql, con))
            {
                cmd.Parameters.AddRange(ps);
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
