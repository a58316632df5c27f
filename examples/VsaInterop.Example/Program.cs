// VSA interop example: makes the VSA interop calls that no handler of the module makes, against the stand-ins, and
// prints what each computed from its input (the VSA rows it puts in place first).
// Usage: mono VsaInterop.Example.exe "<SQL Server connection string>" [<port of the VSA web site's classic-ASP stand-in>]
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using Pridavex.SB.VSAInterop.AgentProcedure.IfCondition;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.Contact;
using Pridavex.SB.VSAInterop.DBData;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Modules;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.SB.VSAInterop.Web;
using Pridavex.Utility.ConnectionString;
using Pridavex.Utility.Encryption;
using Pridavex.Utility.Globalization;
using Pridavex.Utility.Scheduler;

namespace VsaInterop.Example
{
    static class Program
    {
        // sessions: mary (master admin, all rights), sam (standard admin of groupA; his role may not use the command shell),
        // the portal user of agent 333, and a session that has expired
        const string Mary = "20000001", Sam = "20000002", Portal = "20000004", Expired = "20000005";
        /// <summary>
        /// One site instance is shared: Main starts it, and LiveConnect serves pages through it.
        /// </summary>
        static readonly LiveConnectSite Site = new LiveConnectSite();
        /// <summary>
        /// A Mac browser's user-agent string. LiveConnect sends it on most requests and a Linux
        /// Firefox string on one, so the output can be compared across platforms.
        /// </summary>
        const string MacChrome = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_6_8) AppleWebKit/535.1 (KHTML, like Gecko) Chrome/13.0.782.220 Safari/535.1";

        /// <summary>A procedure built step by step (Script is the base of every agent procedure).</summary>
        class Procedure : Script
        {
            /// <summary>
            /// The class only passes the name on; each section builds its steps through the
            /// inherited If, Add and Else calls.
            /// </summary>
            public Procedure(string name) : base(name) { }
        }

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: VsaInterop.Example.exe \"<SQL Server connection string>\" [<classic-ASP stand-in port>]");
                return 2;
            }
            // The Execute, Scalar and Rows helpers all read this static connection string, so it
            // is set before Seed runs.
            ConnectionFactory.ConnectionString = args[0];
            // Without a second argument the port is 80; int.Parse throws FormatException on a
            // non-numeric argument before any file is written.
            Visit.Port = args.Length > 1 ? int.Parse(args[1]) : 80;

            // the VSA web site's folder: the time format, the KES add-on, the Live Connect plugins, a language pack, scripts
            string webRoot = Path.Combine(Path.GetTempPath(), "vsainterop-example") + "/";
            // The folder from an earlier run is removed, so the files written below are the only
            // ones in the web root.
            if (Directory.Exists(webRoot))
                Directory.Delete(webRoot, true);
            WriteFile(webRoot + "inc/timeFmt.txt", "<% time24 = true; %>");
            WriteFile(webRoot + "install/kaddon_kes.xml", "<addon name='KES' />");
            WriteFile(webRoot + "ManagedFiles/VSAHiddenFiles/Languages/EN/strings.js", "var s = {};");
            WriteFile(webRoot + "js/a.js", "var a = 1;");
            WriteFile(webRoot + "js/b.js", "var b = 2;");
            // Builds one JSON object per name in LiveConnectPage.Plugins. Each has five markup
            // variants that carry the plugin's name, so the page output shows which variant was
            // chosen. MacEnabled is false only for CommandLine.
            var plugins = new JObject();
            foreach (string name in LiveConnectPage.Plugins)
                plugins[name] = JObject.FromObject(new { DisabledTag = "<div>" + name + " off</div>", NPTag = "<embed np='" + name + "'/>", NPTagForMacAgent = "<embed npmac='" + name + "'/>",
                    CombinedTag = "<object ax='" + name + "'/>", CombinedTagForMacAgent = "<object axmac='" + name + "'/>", MacEnabled = name != "CommandLine" });
            WriteFile(webRoot + "LiveConnect/plugins.json", plugins.ToString());
            // The physical and virtual application paths are set for this application domain to
            // webRoot and "/", so code that asks the runtime for them sees the folder built above.
            AppDomain.CurrentDomain.SetData(".appPath", webRoot);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // Relative file paths now resolve inside the web root.
            Environment.CurrentDirectory = webRoot;
            // Seed runs before Application_Start and before every section, because the sessions
            // and agent ids used below exist only as seeded rows.
            Seed();
            Site.Application_Start(Site, EventArgs.Empty);

            // The order matters: LogsAndRecords and Utilities look up 'Example procedure' by name,
            // and only AgentProcedures creates it. If it is missing, Scalar returns null and
            // Convert.ToInt64 turns that into 0.
            AgentProcedures();
            LiveConnect();
            LogsAndRecords();
            Rights();
            AgentFacts();
            MachineLists();
            WebPlumbing();
            Utilities();
            return 0;
        }

        static void AgentProcedures()
        {
            Console.WriteLine("== agent procedures");
            // One step of each action type, all in one THEN list. The #name# tokens refer to the
            // variables that the first steps define (installDir, temp) and the constant logPath.
            var then = new ScriptAction[] {
                new DefineAgentInstallDirectoryPath("installDir"), new DefineAgentName("machine"), new DefineAgentTempDirectoryPath("temp"),
                new DefineConstant("logPath", @"c:\logs"), new DefineRegistryValue("proxy", @"HKLM\Software\Pridavex\Proxy"),
                new ExecuteSqlCommand("count", "SELECT COUNT(*)\n    FROM users"), new ExecuteSqlCommandAndIgnoreValue("UPDATE users SET agentFlags = 1"),
                new WriteFile(@"VSAHiddenFiles\tool.exe", @"#installDir#\tool.exe"), new WriteDirectory(@"VSAHiddenFiles\Tools", "#temp#"),
                new WriteDLL(@"VSAHiddenFiles\KLC\a.dll", "a.dll", WriteDLL.SaveFlagType.ForceUpdate),
                new WriteProcFile(@"VSAHiddenFiles\KLC\Mac\a", "a", WriteProcFile.SaveFlagType.SkipIfExists),
                new ExecuteFile(@"#installDir#\tool.exe", "-v", RunAs.User, Continue.WhenFinished), new ExecuteDLL("a.dll", "run", true, false),
                new RunDLLComand("a.dll", "-s 1"), new RunProcCommand("a", "-s 1", RunProcCommand.RunFlagType.RunAsStartup), new StopProcCommand("a", 30),
                new RemoveProcFile("a"), new ExecuteShellCommand("dir #temp#", RunAs.User), new GetUrl("http://127.0.0.1/x", "#temp#\\x"),
                new GetFile(@"#logPath#\a.log", "a.log", GetFile.SaveFlagType.SaveExistingVersionThenGetFileWithoutAlert),
                new SetRegistryValue(@"HKLM\Software\Pridavex\Level", 3), new DeleteRegistryValue(@"HKLM\Software\Pridavex\Old"),
                new DeleteRegistryKey(@"HKLM\Software\Pridavex\Gone"), new DeleteFile(@"#temp#\x"), new Pause(5),
                new SendMessage("Backup <done>", SendMessage.MessageType.SendNow), new WriteScriptLogEntry("{0} ran", "tool"),
                new CollectAuditInfo(), new UseCredentials() };
            // The follow-up is created first; the main procedure's ELSE branch then schedules it
            // and also runs it by its Id.
            var followUp = new Procedure("Example follow-up");
            followUp.CreateScript();
            var procedure = new Procedure("Example procedure").If(new IfVariable("logPath", ScriptIfCondition.ComparatorType.Exists, ""));
            foreach (ScriptAction action in then)
                procedure.Add(action, action is ExecuteFile);
            // The ELSE branch gets two steps: ScheduleScript with 15, and ExecuteScript with a
            // delay of 2 hours.
            procedure.Else().Add(new ScheduleScript(followUp, 15)).Add(new ExecuteScript(followUp.Id, 2, ExecuteScript.DelayUnitEnum.Hours));
            // Registers the done page that the simulated request below calls.
            // RemoveScriptDoneAction later deletes this registration, and the count query after it
            // shows the effect.
            procedure.RegisterScriptDoneAction(Callback.OnDone, "http://localhost/SOLMEZA/done.aspx");
            // Prints the opposite condition and then the IF itself, so the output shows whether
            // asking for the opposite changed the stored condition.
            Console.WriteLine("opposite of the IF: " + procedure.IfCondition.OppositeIfCondition + "; the IF stays: " + procedure.IfCondition);
            // ScheduleOn returns the id of the scriptAssignment row, and the query below selects
            // by that id.
            long assignment = procedure.ScheduleOn("111", new DateTime(2030, 1, 2, 3, 4, 5), "sam");
            PrintScript(procedure.Id);
            Rows("scheduled", "SELECT id, scriptId, agentGuid, execScriptTime, actionAdmin FROM scriptAssignment WHERE id = " + assignment);
            // For a name with no script, "null" is printed if the lookup returns null and "?"
            // otherwise.
            Console.WriteLine("id of 'Example procedure' = {0} (the script's id {1}); of 'none' = {2}; name of {1} = {3}",
                Script.GetScriptIdFromName("Example procedure"), procedure.Id, Script.GetScriptIdFromName("none") == null ? "null" : "?", Script.GetScriptNameFromId(procedure.Id));
            Script.RemoveScriptDoneAction(procedure.Id);
            Rows("done actions left", "SELECT COUNT(*) FROM scriptDoneAction WHERE scriptId = " + procedure.Id);

            // Each condition type becomes the only IF of its own new script, so each scriptIf row
            // shows how one type is stored.
            foreach (ScriptIfCondition condition in new ScriptIfCondition[] {
                new IfTrue(), new IfApplicationRunning("backup.exe"), new IfFileExists(@"c:\a.txt"), new IfFileExistsInDirPath("a.txt"),
                new IfRegistryKeyExists(@"HKLM\Software\Pridavex"), new IfRegistryValue { RegistryKey = @"HKLM\Software\Pridavex\Level", Comparator = ScriptIfCondition.ComparatorType.GreaterThan, CompareToValue = "2" },
                new IfServiceRunning { ServiceName = "KLC" }, new IfUserAnswersYes("Back up now?", "Starting", "Skipped", 5), new IfUserLoggedIn { Username = "bob" },
                new IfVariable("count", ScriptIfCondition.ComparatorType.NotEquals, "0") })
            {
                // The script name carries the condition's type name, so every loop pass creates a
                // differently named script.
                var script = new Procedure("If " + condition.GetType().Name).If(condition);
                script.CreateScript();
                Rows("scriptIf " + condition.GetType().Name, "SELECT ifFunction, ifFuncParam1, ifFuncParam2, ifTest, testValue, scriptDescription FROM scriptIf WHERE scriptId = " + script.Id);
            }

            // the VSA calls the done page of a finished procedure with its summary and variables
            new Visit("SOLMEZA/done.aspx", "scriptId=" + procedure.Id + "&agentGuid=111&agentName=pc1.groupA&scriptSummary=ELSE+step+2+failed&SV_count=7", null).Run(() =>
            {
                // The helper reads the simulated request: the query string carries the script id,
                // agent guid and name, a summary mentioning an ELSE step and an SV_count field.
                // ValueFor("count") and SafeValueFor("missing") show one present variable and one
                // absent one.
                var done = new ScriptDoneActionHelper(HttpContext.Current.Request);
                Console.WriteLine("done page: script {0} '{1}' on {2}: {3}, {4} branch, count = {5}, missing = '{6}'",
                    done.ScriptId, done.ScriptName, done.AgentName, done.Succeeded ? "succeeded" : "failed", done.ScriptThenElse, done.ValueFor("count"), done.SafeValueFor("missing"));
            });

            // Two helper scripts: the cleaning script is scheduled on agent 111 at a fixed time,
            // and the preload script goes to 222 through ScheduleFirst with the master admin's
            // name. Each one's stored rows are printed.
            var clean = new CleanKLCLogsScript("111");
            clean.ScheduleOn("111", new DateTime(2030, 1, 2, 4, 0, 0));
            PrintScript(clean.Id);
            var preload = new PreloadKLCServiceDLLsScript("222");
            preload.ScheduleFirst("222", "mary");
            PrintScript(preload.Id);
        }

        static void LiveConnect()
        {
            Console.WriteLine("== Live Connect");
            // Lists what Application_Start loaded, including the plugin names from the
            // plugins.json written in Main.
            Console.WriteLine("plugins loaded: " + string.Join(", ", LiveConnectApplication.Plugins.PluginsCollection.Select(p => p.Key)) + "; services: " + string.Join(", ", LiveConnectApplication.Services));
            // Five requests. The master and standard admins each ask for agent 111 and agent 222,
            // and the expired session asks once. Agent 222 is seeded in groupB and partition 2,
            // outside the standard admin's groupA, and the master admin's request for it uses the
            // Linux browser.
            foreach (var request in new[] { new { Session = Mary, Agent = "111", Browser = MacChrome }, new { Session = Sam, Agent = "111", Browser = MacChrome },
                new { Session = Mary, Agent = "222", Browser = "Mozilla/5.0 (X11; Linux x86_64) Firefox/115.0" }, new { Session = Sam, Agent = "222", Browser = MacChrome },
                new { Session = Expired, Agent = "111", Browser = MacChrome } })
            {
                var visit = new Visit("LiveConnect/LiveConnect.aspx", "agentGuid=" + request.Agent, request.Session, request.Browser);
                // Serve runs the page inside the visit; the visit's Status and Body are read only
                // after it returns.
                Site.Serve(visit, new LiveConnectPage());
                Console.WriteLine("session {0} on agent {1}: {2} {3}", request.Session, request.Agent, visit.Status, visit.Body);
            }
            // Lists the scheduled assignments of any procedure whose name starts with 'Start KLC'
            // or 'Clean old KLC', in the order they were created.
            Rows("KLC procedures", "SELECT i.scriptName, a.agentGuid, a.execScriptTime, a.actionAdmin FROM scriptAssignment a JOIN scriptIdTab i ON i.scriptId = a.scriptId WHERE i.scriptName LIKE 'Start KLC%' OR i.scriptName LIKE 'Clean old KLC%' ORDER BY a.id");
            // Prints the newest procedure named 'Start KLC on pc1…'; if none was scheduled, MAX
            // yields NULL and Convert.ToInt64 throws on the DBNull.
            PrintScript(Convert.ToInt64(Scalar("SELECT MAX(scriptId) FROM scriptIdTab WHERE scriptName LIKE 'Start KLC on pc1%'")));
            // Minutes left on the expired session after its request; it was seeded to expire five
            // minutes before seeding.
            Rows("session 20000005 after its page", "SELECT CONVERT(varchar(10), DATEDIFF(MINUTE, GETDATE(), sessionexpiration)) FROM appSession WHERE appSessionId = 20000005");
        }

        static void LogsAndRecords()
        {
            Console.WriteLine("== logs and records");
            // The entries are written inside a request under the standard admin's session, so the
            // tables printed after it show which admin each entry was attributed to.
            new Visit("SOLMEZA/profile.aspx", "", Sam).Run(() =>
            {
                AdminLog.AddEntry("renamed profile Daily");
                AdminHistory.AddEntry("Online Backup", "Profiles", 3400102);
                ConfigLog.AddEntry("111", "profile Daily assigned");
                // The lambda builds each entry's text from the agent's display name.
                ConfigLog.AddEntriesFromFilteredTable("", DateTime.Now, "machChecks", true, agent => "checked by sam: " + new AgentName(agent).DisplayName);
                // Looks up the script id of the procedure that AgentProcedures created.
                new ScriptLog().AddEntry("111", Convert.ToInt64(Scalar("SELECT scriptId FROM scriptIdTab WHERE scriptName = 'Example procedure'")), "ran by hand");
                RemoteControlLog.AddEntry("111", "support call 42", RemoteControlLog.LogType.KVNC);
                // The second remote-control entry has an explicit start time and a duration of
                // 90000 instead of a note, so rcLog shows one row of each kind.
                RemoteControlLog.AddEntry("111", new DateTime(2030, 1, 1, 10, 0, 0), 90000, RemoteControlLog.LogType.WinVNC);
            });
            Rows("adminLog", "SELECT adminName, description FROM adminLog");
            Rows("adminHistory", "SELECT adminName, tabName, functionName, funcListId FROM adminHistory");
            Rows("configLog", "SELECT agentGuid, description FROM configLog ORDER BY description");
            Rows("scriptlog", "SELECT agentGuid, scriptName, actionAdmin, description FROM scriptlog");
            Rows("rcLog", "SELECT agentGuid, type, duration, ISNULL(description, '-'), adminName FROM rcLog ORDER BY type");

            // The contact is read before saving, which shows the seeded users row for 111: a name,
            // but no email or phone.
            var contact = new ContactInfo("111");
            Console.WriteLine("contact of 111: {0} <{1}> {2}", contact.Name, contact.Email, contact.Phone);
            contact.SaveToDb("Bob Builder", "bob@example.com", "555-0100");
            // Pairs agent 111's users row with any configLog entry that begins with 'User set'.
            Rows("contact saved", "SELECT u.contactName, u.contactEmail, u.contactPhone, c.description FROM users u JOIN configLog c ON c.agentGuid = u.agentGuid AND c.description LIKE 'User set%' WHERE u.agentGuid = 111");

            new Visit("SOLMEZA/logon.aspx", "", Portal).Run(() =>
            {
                // Agent 333's seeded hash 'coverh1' is in both userLogon.contactPassword and
                // adminPasswords. IsNewPassword is tried with two hashes, and IsUniqueAdminName
                // with an existing admin name and an unused one.
                var logon = new LogonInfo("333");
                Console.WriteLine("logon of 333: {0}, old password needed = {1}, domain = {2}, name changes blocked = {3}, reuse count = {4}, new password 'h2' = {5}, 'h1' = {6}, name 'sam' unique = {7}, 'carol' = {8}",
                    logon.AdminName, logon.RequiresOldPassword, logon.DomainLogon, logon.BlockNameChange, logon.PasswordReuseCount,
                    logon.IsNewPassword("h2"), logon.IsNewPassword("h1"), logon.IsUniqueAdminName("sam"), logon.IsUniqueAdminName("carol"));
                logon.AdminName = "carol";
                logon.NewHash = "h2";
                logon.SaveToDb();
                // A fresh LogonInfo is loaded after the first save, so the second rename and hash
                // change start from the stored state. adminPasswords below then lists every stored
                // hash by event time.
                var renamed = new LogonInfo("333");
                renamed.AdminName = "caroline";
                renamed.NewHash = "h3";
                renamed.SaveToDb();
            });
            Rows("userLogon 333", "SELECT loginName, userPassword, contactPassword, forceNewPassword FROM userLogon WHERE agentGuid = 333");
            Rows("adminPasswords 333", "SELECT adminPassword FROM adminPasswords WHERE adminId = 333 ORDER BY eventTime, adminPassword");

            // C# evaluates arguments left to right, so the first call meets no row for the key and
            // the second meets the row the first one made.
            Console.WriteLine("temp data: insert = {0}, update = {1}", TempData.InsertOrUpdateTempData("klc.session.1", "pending", TimeSpan.FromMinutes(5)),
                TempData.InsertOrUpdateTempData("klc.session.1", "ready", TimeSpan.FromMinutes(5)));
            // A 5000-character value; the printout below reads it back and shows its length.
            TempData.InsertTempData("klc.session.2", new string('x', 5000), DateTime.Now.AddMinutes(5));
            // Arguments run in order: get, find by key and value patterns, count, the long value's
            // length, delete, then count again after the delete.
            Console.WriteLine("temp data: get = {0}, find = {1}, count = {2}, long value kept = {3}, deleted = {4}, left = {5}",
                string.Join(",", TempData.GetTempData("klc.session.1")), string.Join(",", TempData.FindTempData("klc.%", "re%").Select(p => p.Key + "=" + p.Value)),
                TempData.CountTempData("klc.session.1"), TempData.GetTempData("klc.session.2")[0].Length, TempData.DeleteTempData("klc.session.1"), TempData.CountTempData("klc.session.1"));

            // Three inputs: two dotted addresses and one string that is not an address. A null
            // result prints as "null".
            Console.WriteLine("country of 81.2.69.160 = {0}, of 10.0.0.1 = {1}, of 'x.y' = {2}", IpCountryInfo.GetCountryFromIp("81.2.69.160"),
                IpCountryInfo.GetCountryFromIp("10.0.0.1"), IpCountryInfo.GetCountryFromIp("x.y") ?? "null");
            // The seeded siteParams row holds minPassLength 8, mixedCase 1, alphaNum 1 and
            // nonAlphaNum 0, the values to compare with this printout.
            var rules = new PasswordComplexityRules();
            Console.WriteLine("password rules: length >= {0}, mixed case {1}, letters and digits {2}, other characters {3}",
                rules.MinimumPasswordLength, rules.RequireMixedCase, rules.RequireAlphaNumeric, rules.RequireNonAlphaNumeric);
            // IsInstalled is read once with no current request and once inside one;
            // install/kaddon_kes.xml exists in the web root both times.
            Console.WriteLine("KES installed without a request: {0}", KESHelper.IsInstalled);
            new Visit("SOLMEZA/kes.aspx", "", Mary).Run(() => Console.WriteLine("KES installed (install/kaddon_kes.xml on the site): {0}", KESHelper.IsInstalled));
        }

        static void Rights()
        {
            Console.WriteLine("== rights");
            // Report 7 starts with ShareAll 0 and ReadWrite 0. Temp rows for id 11: a share-values
            // row (ShareAll 1, ReadWrite 2), a row for admin 11 and a row for 101. adminGroupAcl
            // puts admins 11 and 12 in group 101 and admin 10 in group 100.
            Execute(@"CREATE TABLE reportDefinition (ID int, name nvarchar(100), ShareAll bit, ReadWrite int);
                CREATE TABLE reportShareSecurity (ID int, AdminID int, ObjectType int, partitionid numeric(26,0));
                CREATE TABLE reportShareSecurityTemp (ID int, AdminID int, ObjectType int, ShareAll bit, ReadWrite int, TempRowIsShareValues bit);
                INSERT INTO reportDefinition VALUES (7, 'Backup summary', 0, 0);
                INSERT INTO reportShareSecurityTemp VALUES (11, 0, 3, 1, 2, 1);
                INSERT INTO reportShareSecurityTemp VALUES (11, 11, 3, 0, 0, 0);
                INSERT INTO reportShareSecurityTemp VALUES (11, 101, 3, 0, 0, 0);
                INSERT INTO adminGroupAcl (adminId, adminGroupId) VALUES (11, 101);
                INSERT INTO adminGroupAcl (adminId, adminGroupId) VALUES (12, 101);
                INSERT INTO adminGroupAcl (adminId, adminGroupId) VALUES (10, 100)");
            // Copies from the temp table into reportShareSecurity for object type 3 and id 7. The
            // three queries after it show the report's flags, the copied rows and how many temp
            // rows remain.
            ObjectAccess.TransferSecurityFromTempTable("reportShareSecurityTemp", "reportShareSecurity", "reportDefinition", 3, 7, "11", "1");
            Rows("report 7", "SELECT name, ShareAll, ReadWrite FROM reportDefinition");
            Rows("its security", "SELECT ID, AdminID, ObjectType FROM reportShareSecurity ORDER BY AdminID");
            Rows("temp rows left", "SELECT COUNT(*) FROM reportShareSecurityTemp");
            // Admin 11 is the standard admin, 12 is only a member of group 101, and 10 is the
            // master admin in group 100. All three are checked in partition "1", then admin 11 in
            // partition "2", and again after the object's security rows are deleted.
            foreach (string admin in new[] { "11", "12", "10" })
                Console.WriteLine("admin {0} may open report 7: {1}", admin, ObjectAccess.AdminHasAccessToObject(7, 3, "reportShareSecurity", admin, "1"));
            Console.WriteLine("admin 11 may open it in partition 2: {0}", ObjectAccess.AdminHasAccessToObject(7, 3, "reportShareSecurity", "11", "2"));
            ObjectAccess.DeleteSecurityEntriesForObject("reportShareSecurity", 7, 3);
            Console.WriteLine("after deleting its security, admin 11: {0}", ObjectAccess.AdminHasAccessToObject(7, 3, "reportShareSecurity", "11", "1"));

            // Sets agent 111's own policy. The termination text is already entity-escaped while
            // the prompt has raw angle brackets, so the printout shows how each one comes back.
            RemoteControlAccess.SetAccessForMachine("111", true, true, "Session ended by &lt;admin&gt;", RemoteControlNotificationType.RequirePermissionDeniedIfNoLogin, "Taking over", "Allow <admin>?");
            // A group-wide policy for group 101: agentGuid is NULL, so it is tied to no single
            // machine.
            Execute("INSERT INTO rcNotifyPolicy (agentGuid, adminGroupId, remoteControlNotify, notifyText, askText, terminateNotify, terminateText, requireRcNote) VALUES (NULL, 101, 2, 'Group notice', '', 0, '', 0)");
            new Visit("SOLMEZA/rc.aspx", "", Sam).Run(() =>
            {
                // Agent 111 has its own policy set above; agent 222 has none, so only the group
                // row could apply to it.
                foreach (string agent in new[] { "111", "222" })
                {
                    var rc = new RemoteControlAccess(agent);
                    Console.WriteLine("remote control of {0} by sam: group policy {1}, {2}, note required {3}, notify at end {4} '{5}', alert '{6}', prompt '{7}'", agent,
                        rc.GroupPolicyApplied, rc.NotificationType, rc.RequiresNote, rc.ShouldNotifyWhenSessionEnds, rc.TerminationText, rc.NotificationAlert, rc.NotificationPrompt);
                }
            });
            // Outside any request, the admin is passed in by id 10 (group 100), for which no
            // policy row exists.
            var noPolicy = new RemoteControlAccess("222", Pridavex.SB.VSAInterop.Admin.AdminInfo.GetAdminInfoById(10));
            Console.WriteLine("remote control of 222 by mary: {0}, prompt '{1}'", noPolicy.NotificationType, noPolicy.NotificationPrompt);
        }

        static void AgentFacts()
        {
            Console.WriteLine("== agent facts");
            new Visit("SOLMEZA/agent.aspx", "", Mary).Run(() =>
            {
                // Agent 999 has no seeded rows, so its line shows what each class returns for an
                // unknown agent.
                foreach (string agent in new[] { "111", "222", "999" })
                {
                    var data = new AgentData(agent);
                    var online = new AgentOnline(agent);
                    var ip = new AgentIPAddress(agent);
                    var cpu = new AgentProcessor(agent);
                    Console.WriteLine("{0}: remote control {1}, suspended {2}, contact '{3}', viewer {4} (KVNC {5}), 64 colours {6}/{7}, partition {8}, {9} (connected {10}), ip {11} mac {12} mask {13} gw {14} conn {15}, cpu '{16}' x{17}, tz {18}, credential '{19}', version {20}",
                        agent, data.RemoteControlEnabled, data.AgentSuspended, data.AdminContactEmail, data.RemoteControlViewer, data.UseKVNC, data.VncRestrictTo64Colors, data.KVncRestrictTo64Colors,
                        data.PartitionId, online.UsageStatus, online.Connected, ip.IPAddress, ip.MACAddress, ip.SubnetMask, ip.DefaultGateway, ip.ConnectionGatewayIp,
                        cpu.Description, cpu.ProcessorCount, new AgentTimeZoneInfo(agent).TimeZoneOffsetFromUTC, new AgentCredentialUser(agent).CredentialUserName, new AgentVersion(agent).AgentVersionInfo);
                    // Only LookupKServerCheckinIPAddressesFailed is caught here; any other
                    // exception ends the run.
                    try
                    {
                        var checkin = new AgentCheckinIPAddress(agent);
                        Console.WriteLine("   checks in at {0} / {1} port {2}", checkin.PrimaryKServerCheckInIPAddress, checkin.SecondaryKServerCheckInIPAddress, checkin.KServerPort);
                    }
                    catch (LookupKServerCheckinIPAddressesFailed e)
                    {
                        Console.WriteLine("   check-in address: " + e.GetType().Name + " " + e.Message);
                    }
                    Console.WriteLine("   icon: " + AgentStatusIcon.BuildIcon(agent));
                }
                Console.WriteLine("agent port: " + new AgentPort().Port);
            });
            // Under the standard admin's session; agent 222 is in groupB, outside his group.
            new Visit("SOLMEZA/agent.aspx", "", Sam).Run(() =>
                Console.WriteLine("icons for sam: 111 = {0}; 222 (not his) = '{1}'", AgentStatusIcon.BuildIcon("111"), AgentStatusIcon.BuildIcon("222")));
        }

        /// <summary>Machines with their OS and the number of their config-log entries.</summary>
        class MachinesWithOs : MachineListing
        {
            /// <summary>
            /// OSSqlFragment is always added. With configLogRows, a LEFT JOIN to configLog produces
            /// one row per log entry (an agent without entries still gets one row, with a null
            /// description) sorted by description, and the pager then uses only
            /// StandardSqlFragment.
            /// </summary>
            public MachinesWithOs(bool configLogRows)
            {
                SqlFragments.Add(new OSSqlFragment());
                if (configLogRows)
                {
                    SqlFragments.Add(new SqlFragment { SelectClause = "c.description", JoinClauseBuilder = alias => "LEFT JOIN configLog c ON c.agentGuid = " + alias + ".agentGuid", OrderBy = new[] { "description" } });
                    PagerSqlFragments = new List<SqlFragment> { new StandardSqlFragment() };
                }
                // Sets "os" to "osType (osInfo)" and returns false only when osType is Linux,
                // which among the seeded agents is 444.
                MixinRow += (data, row, cache) => { data["os"] = row["osType"] + " (" + row["osInfo"] + ")"; return Convert.ToString(row["osType"]) != "Linux"; };
                // Stores in meta.agentsInList the row count of whatever table name the listing
                // passes to the handler.
                MixinAggregate += (data, table, cache) => data["meta"]["agentsInList"] = Convert.ToInt32(Scalar("SELECT COUNT(*) FROM " + table));
            }
        }

        static void MachineLists()
        {
            Console.WriteLine("== machine lists");
            new Visit("SOLMEZA/machines.ashx", "", Mary).Run(() =>
            {
                // Under the master admin: the list, the pager and the config-log variant. Compact
                // reduces each icon to its image name.
                Console.WriteLine("list: " + Compact(new MachinesWithOs(false).GetMachineListJson()));
                Console.WriteLine("pager: " + Compact(new MachinesWithOs(false).GetPagerJson()));
                Console.WriteLine("rows per config-log entry: " + Compact(new MachinesWithOs(true).GetMachineListJson()));
            });
            new Visit("SOLMEZA/machines.ashx", "", Sam).Run(() => Console.WriteLine("list for sam: " + Compact(new MachinesWithOs(false).GetMachineListJson())));

            // Select-all with an exception list of "222," (note the trailing comma), read back
            // from the request by the two static helpers.
            new Visit("SOLMEZA/install.ashx", "selAllFlag=true&exceptList=222,", Mary).Run(() =>
            {
                bool all = MachineListOperator.GetSelectAllFromContext(HttpContext.Current);
                string except = MachineListOperator.GetExceptionListFromContext(HttpContext.Current);
                // installState is set to the literal Pending, while cdpEnabled goes through
                // ColumnsToSetViaExecution with "1".
                new InsertMachinesOperator(all, except) { TableToChange = "solmezaAgentSettings", ColumnsToSet = new Dictionary<string, object> { { "installState", "Pending" } },
                    ColumnsToSetViaExecution = new Dictionary<string, string> { { "cdpEnabled", "1" } } }.Operate();
                Rows("inserted (all but 222)", "SELECT agentGuid, installState, cdpEnabled FROM solmezaAgentSettings ORDER BY agentGuid");
                // No select-all: only 111 and 444 from the list are updated, both inserted by the
                // step above.
                new UpdateMachinesOperator(false, "111,444") { TableToChange = "solmezaAgentSettings", ColumnsToSet = new Dictionary<string, object> { { "usageWarningThreshholdInGB", 50 } } }.Operate();
                // Agent 222 was excluded from the insert, so it has no row yet, while 111 does.
                // The callback prints the result and the row count of the table it is given.
                new InsertOrUpdateMachinesOperator(false, "222,111") { TableToChange = "solmezaAgentSettings", ColumnsToSet = new Dictionary<string, object> { { "installState", "Installed" } },
                    PostOperationCallback = (result, table) => Console.WriteLine("insert-or-update done: {0}, {1} agents", result, Scalar("SELECT COUNT(*) FROM " + table)) }.Operate();
                Rows("updated 111, 444; inserted 222", "SELECT agentGuid, installState, ISNULL(usageWarningThreshholdInGB, 0) FROM solmezaAgentSettings ORDER BY agentGuid");
                // Select-all with an exception list that names no agent. The extra WHERE clause
                // binds @state to Pending through a SqlParameter instead of inline text.
                new DeleteMachinesOperator(true, ",") { TableToDeleteFrom = "solmezaAgentSettings", AdditionalWhereClauseOnDelete = "installState = @state",
                    AdditionalSqlParameters = new[] { new SqlParameter("state", "Pending") } }.Operate();
                Rows("deleted the pending ones", "SELECT agentGuid, installState FROM solmezaAgentSettings ORDER BY agentGuid");
            });
        }

        static void WebPlumbing()
        {
            Console.WriteLine("== web plumbing and page bases");
            // The cookie is read with and without a default inside a request; the next line does
            // the same with no request at all.
            new Visit("SOLMEZA/x.ashx", "", Sam).Run(() =>
                Console.WriteLine("cookie sessionId = {0}, cookie lang = {1}, context url = {2}", CookieManager.GetCookieValue("sessionId"), CookieManager.GetCookieValue("lang", "EN"), HttpContextProvider.Context.Request.Url));
            Console.WriteLine("no request: cookie sessionId = {0}, context = {1}", CookieManager.GetCookieValue("sessionId", "none"), HttpContextProvider.Context == null ? "none" : "?");

            string etag = null;
            // Three requests: one with no If-None-Match, one with the ETag from the first
            // response, and one with a quoted date string.
            foreach (string ifNoneMatch in new[] { null, "current", "\"Monday, 01 January 2029 00:00:00\"" })
            {
                // "current" is replaced by the ETag saved from the first pass; that pass sends
                // null, so etag is not needed yet.
                var visit = new Visit("bundle.aspx", "", Sam, null, ifNoneMatch == "current" ? etag : ifNoneMatch);
                visit.Run(() => new ScriptBundle().ProcessRequest(HttpContext.Current));
                // The ?? keeps the first response's ETag; later responses never overwrite it.
                etag = etag ?? visit.Sent["ETag"];
                Console.WriteLine("bundle, If-None-Match {0}: {1}, ETag {2}, Last-Modified {3}, body '{4}'", ifNoneMatch ?? "-", visit.Status, visit.Sent["ETag"] ?? "-", visit.Sent["Last-Modified"] ?? "-", visit.Body.ToString().Replace("\n", " "));
            }
            new Visit("bundle.aspx", "", Sam).Run(() =>
                Console.WriteLine("language pack date: {0:u}", new ETagger(ETagger.UserLanguagePackDateProvider(), ETagger.DirectoryModifiedDateProvider("/js")).Date));

            // The schedule page is served once under each admin's session.
            foreach (string session in new[] { Mary, Sam })
            {
                var visit = new Visit("SOLMEZA/Schedule.aspx", "", session);
                visit.Run(() => new SchedulePage().ProcessRequest(HttpContext.Current));
                Console.WriteLine("schedule page for session {0}: {1} {2}", session, visit.Status, visit.Body);
            }

#pragma warning disable 618
            // Gives the master admin's session a 'pc*' machine filter; the machChecks queries
            // below read rows for sessionAdminId 10.
            Execute("UPDATE appSession SET machineIdFil = 'pc*' WHERE appSessionId = 20000001");
            new Visit("SOLMEZA/checks.aspx", "", Mary).Run(() =>
            {
                // Substring(0, 60) throws ArgumentOutOfRangeException if the returned WHERE text
                // is shorter than 60 characters.
                Console.WriteLine("ASP server root {0}; user-list WHERE: {1}", ASPInterop.ServerRoot, ASPInterop.GetUserListWhereFromASP("/inc/userListWhere.asp").Substring(0, 60) + "...");
                // First every machine except 333, then only 111 and 222. Each time the printout
                // shows what remains after the session's pc* filter.
                ASPInterop.SetupMachChecksTable(true, "333", "/inc/userListWhere.asp");
                Rows("mary's checked machines (filter pc*, all but 333)", "SELECT agentGuid FROM machChecks WHERE sessionAdminId = 10 ORDER BY agentGuid");
                ASPInterop.SetupMachChecksTable(false, "111, 222", "/inc/userListWhere.asp");
                Rows("mary's checked machines (111 and 222 picked, filter pc*)", "SELECT agentGuid FROM machChecks WHERE sessionAdminId = 10 ORDER BY agentGuid");
            });
            new Visit("SOLMEZA/checks.aspx", "", "abc").Run(() =>
            {
                Exception error = null;
                // "abc" is not a seeded session id. GetString reports failure through the ref
                // argument, and a null result prints as "null".
                Console.WriteLine("ASP page for a bad session: {0} ({1})", ASPInterop.GetString("/inc/userListWhere.asp", ref error) ?? "null", error == null ? "" : error.Message);
            });
#pragma warning restore 618
        }

        static void Utilities()
        {
            Console.WriteLine("== utilities");
            var scheduler = new SchedulerHelpers();
            // A daily recurrence with an interval of 1, a start date and a start time, given as
            // JSON strings.
            string daily = "{\"recurrenceType\":\"DAILY\",\"recurringDaysInterval\":\"1\",\"startDate\":\"2030-01-01\",\"startTime\":\"02:30:00\"}";
            Console.WriteLine("schedule data fields: " + string.Join(", ", scheduler.getSchedulerDataProperties(daily).Select(p => p.Key + "=" + p.Value)));
            new Visit("SOLMEZA/schedule.ashx", "", Mary).Run(() =>
            {
                // The procedure that AgentProcedures created; Convert.ToInt64 gives 0 if the
                // lookup finds nothing.
                long procedure = Convert.ToInt64(Scalar("SELECT scriptId FROM scriptIdTab WHERE scriptName = 'Example procedure'"));
                // Three scheduling calls, all with admin id 10 and session 20000001: one procedure
                // on agent 111, one task on every agent checked in the session's machChecks rows,
                // and one end-user task on agent 333.
                Console.WriteLine("Hermes: procedure on 111 now = {0}; nightly backup on mary's checked agents = {1}; portal backup of 333 = {2}",
                    scheduler.createScheduleForAgent("", procedure, "Example procedure", "111", 10, 20000001),
                    scheduler.scheduleTaskForAgentsInMachChecksTable(daily, 10, 20000001, "Nightly backup", "OnlineBackupConduit.OnlineBackupPlugin.RecurringOnlineBackupTask", "AgentGuid=#GETVARGUID#;StartType=Recurring;Action=Backup"),
                    scheduler.scheduleTaskOnAgentFromEndUser("null", "333", 10, 20000001, "Portal backup", "OnlineBackupConduit.OnlineBackupPlugin.ManualOnlineBackupTask", "AgentGuid=#GETVARGUID#;StartType=Manual;Action=Backup"));
                // "soon" is not a date. The returned result string is passed to
                // parseAndReturnResultErrorMessage to extract its message.
                string refused = scheduler.scheduleTaskOnAgent("{\"recurrenceType\":\"DAILY\",\"startDate\":\"soon\"}", "111", 10, 20000001, "Bad date", "X", "");
                Console.WriteLine("Hermes refuses a bad start date: " + scheduler.parseAndReturnResultErrorMessage(refused));
            });
            // Joins each event row to its calendar row, in insertion order; a NULL interval prints
            // as 0.
            Rows("Hermes events", "SELECT o.rowDesc, o.scriptId, e.agentGuid, e.endpoint, e.nextRunTime, ISNULL(e.intervalSeconds, 0) FROM Hermes.Event e JOIN orgCalendarSchedule o ON o.id = e.orgCalendarScheduleId ORDER BY e.id");

            var rc4 = new CryptoRC4();
            // Hex turns each literal into bytes before decryption; the third call repeats the
            // second input with an empty key.
            Console.WriteLine("RC4 BBF316E8D940AF0AD3 with 'Key' = '{0}', 1021BF0420 with 'Wiki' = '{1}', with no key = '{2}'",
                rc4.DecryptStoreInc(Hex("BBF316E8D940AF0AD3"), "Key"), rc4.DecryptStoreInc(Hex("1021BF0420"), "Wiki"), rc4.DecryptStoreInc(Hex("1021BF0420"), ""));
        }

        /// <summary>
        /// Prints four tables for one script id: its name, its IF row, its THEN and ELSE steps
        /// ordered by branch and then step, and its done actions.
        /// </summary>
        static void PrintScript(long scriptId)
        {
            Rows("script " + scriptId, "SELECT scriptName FROM scriptIdTab WHERE scriptId = " + scriptId);
            Rows("  if", "SELECT ifFunction, ifFuncParam1, ifTest, scriptDescription FROM scriptIf WHERE scriptId = " + scriptId);
            Rows("  steps (else, step, function, params, os, continue)", "SELECT teType, stepNumber, teFunc, teFuncParam1, teFuncParam2, teFuncParam3, teOsType, contOnFail FROM scriptThenElse WHERE scriptId = " + scriptId + " ORDER BY teType, stepNumber");
            Rows("  when done", "SELECT execCondition, localWebPage FROM scriptDoneAction WHERE scriptId = " + scriptId);
        }

        static void Seed()
        {
            // One batch. Sessions 20000001 and 20000002 expire an hour after seeding and 20000005
            // five minutes before, which makes it Expired. The portal session 20000004 exists only
            // in userLogon. Agent 222 is in groupB and partition 2, and 999 is seeded nowhere.
            // Group 101 is granted two function ids, including 3400102, which AdminHistory uses.
            // Admin 11 has 111 and 333 pre-checked.
            Execute(@"
                INSERT INTO administrators (adminName, firstName, lastName, adminType, lastAdminScopeStr, partitionStr, sessionId) VALUES ('mary', 'Mary', 'Master', 2, 'Master', '1', 20000001);
                INSERT INTO administrators (adminName, firstName, lastName, adminType, lastAdminScopeStr, partitionStr, sessionId) VALUES ('sam', 'Sam', 'Standard', 1, 'Sams', '1', 20000002);
                INSERT INTO adminIdTab (adminId, adminName) VALUES (10, 'mary');
                INSERT INTO adminIdTab (adminId, adminName) VALUES (11, 'sam');
                INSERT INTO adminDefaults (adminName, langId, vncFlags, kVncFlags, agentHoverDelay) VALUES ('mary', 11, 1, 0, 500);
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000001, 10, 100, '1', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000002, 11, 101, '1', DATEADD(HOUR, 1, GETDATE()));
                INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (20000005, 10, 100, '1', DATEADD(MINUTE, -5, GETDATE()));
                INSERT INTO funcAccess (id, adminGroupId) VALUES (170600, 101);
                INSERT INTO funcAccess (id, adminGroupId) VALUES (3400102, 101);
                INSERT INTO langPacShort (langId, baseStr, str) VALUES (11, 'Online Backup', 'Sauvegarde en ligne');
                INSERT INTO groupIdMap (adminName, groupId) VALUES ('sam', 'groupA');
                INSERT INTO userLogon (agentGuid, loginName, sessionId, logonId, userPassword, contactPassword) VALUES (333, 'portalUser', 20000004, 0, 'covermachine1', 'coverh1');
                INSERT INTO adminPasswords (adminId, adminPassword) VALUES (333, 'coverh1');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (111, 'pc1', 'groupA');
                INSERT INTO machNameTab (agentGuid, machName, groupName, partitionId) VALUES (222, 'mac2', 'groupB', 2);
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (333, 'pc3', 'groupA');
                INSERT INTO machNameTab (agentGuid, machName, groupName) VALUES (444, 'srv4', 'groupA');
                INSERT INTO users (agentGuid, agentFlags, adminContact, remoteControl, suspendAgent, tzOffsetMin, PrimaryKServer, SecondaryKServer, KserverPort, agentVersion, contactName, showToolTip, toolTipNotes)
                    VALUES (111, 1, 'help@example.com', 5, 0, -60, '127.0.0.1', '127.0.0.2', 5721, 6000000, 'Bob', 1, 'front desk');
                INSERT INTO users (agentGuid, agentFlags, suspendAgent, tzOffsetMin, PrimaryKServer, agentVersion) VALUES (222, 0, 1, 300, '127.0.0.1', 5080000);
                INSERT INTO users (agentGuid, agentVersion) VALUES (333, 6000000);
                INSERT INTO users (agentGuid, agentVersion) VALUES (444, 6000000);
                INSERT INTO agentState (agentGuid, online, transitionTime) VALUES (111, 1, '2030-01-01 08:00:00');
                INSERT INTO agentState (agentGuid, online, transitionTime) VALUES (222, 0, '2029-12-24 18:30:00');
                INSERT INTO agentState (agentGuid, online) VALUES (444, 2);
                INSERT INTO userIpInfo (agentGuid, macAddr, ipAddress, subnetMask, defaultGateway, connectionGatewayIp, osType, osInfo, loginName) VALUES (111, '00-11-22-33-44-55', '10.0.0.11', '255.255.255.0', '10.0.0.1', '81.2.69.160', 'XP', 'Windows XP Professional', 'bob');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo, loginName) VALUES (222, 'Mac OS X', 'Mac OS X 10.6.8', '');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo) VALUES (333, '7', 'Windows 7');
                INSERT INTO userIpInfo (agentGuid, osType, osInfo) VALUES (444, 'Linux', 'Debian 12');
                INSERT INTO auditRsltCpu (agentGuid, cpuDesc, cpuCount) VALUES (111, 'Intel Core i5', 4);
                INSERT INTO auditRsltCpu (agentGuid, cpuDesc, cpuCount) VALUES (222, 'Intel Core 2 Duo', 2);
                INSERT INTO credential (agentGuid, userName) VALUES (111, 'backup-svc');
                INSERT INTO machChecks (sessionAdminId, agentGuid) VALUES (11, 111);
                INSERT INTO machChecks (sessionAdminId, agentGuid) VALUES (11, 333);
                INSERT INTO siteParams (serverName, sessionPeriod, vsaCountry, blockNameChange, passReuseCnt, minPassLength, mixedCase, alphaNum, nonAlphaNum) VALUES ('kserver1', 1800, 'NETHERLANDS', 0, 3, 8, 1, 1, 0);
                INSERT INTO serverInfo (serverName, userProfiles, listenPort) VALUES ('kserver1', '\\kserver1\UserProfiles', 5721);
                INSERT INTO dlMaint (fullN, lowIp, highIp) VALUES ('UNITED KINGDOM', 1359101952, 1359118335)");
        }

        static void WriteFile(string path, string text)
        {
            // CreateDirectory creates every missing parent folder and does nothing for one that
            // exists, so the file can always be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static byte[] Hex(string hex)
        {
            // Each pair of hex digits becomes one byte, so "0A1B" gives 10 and 27. Length / 2
            // rounds down, so a trailing odd digit is dropped, and a non-hex pair throws
            // FormatException.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>The JSON on one line, each machine's status icon shortened to its image name.</summary>
        static string Compact(string json)
        {
            // Machines without an "icon" are left as they are. Otherwise the icon becomes the text
            // between "General/" and the next single quote, so "<img
            // src='img/General/online.gif'>" becomes "online.gif", and no match gives "".
            JObject list = JObject.Parse(json);
            foreach (JObject machine in list["machines"].Where(m => m["icon"] != null))
                machine["icon"] = System.Text.RegularExpressions.Regex.Match((string)machine["icon"], @"General/([^']+)'").Groups[1].Value;
            return list.ToString(Newtonsoft.Json.Formatting.None);
        }

        static void Execute(string sql)
        {
            // Each call opens its own connection and disposes it at the end of the using block, so
            // no connection outlives a helper call.
            using (var connection = new SqlConnection(ConnectionFactory.ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        static object Scalar(string sql)
        {
            using (var connection = new SqlConnection(ConnectionFactory.ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // ExecuteScalar returns the first column of the first row: null if there are no
                // rows, DBNull if the value is NULL.
                return command.ExecuteScalar();
            }
        }

        /// <summary>Prints the rows of a query, one line each: values separated by " | ".</summary>
        static void Rows(string label, string sql)
        {
            // Dates are printed in a fixed format so the output is the same on any culture;
            // Convert.ToString prints a DBNull as an empty string.
            var table = new DataTable();
            using (var adapter = new SqlDataAdapter(sql, ConnectionFactory.ConnectionString))
                adapter.Fill(table);
            Console.WriteLine(label + ":" + (table.Rows.Count == 0 ? " (none)" : ""));
            foreach (DataRow row in table.Rows)
                Console.WriteLine("    " + string.Join(" | ", row.ItemArray.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(v))));
        }
    }
}
