using System;
using System.Collections.Generic;
using System.Text;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.IfCondition;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Scheduler;
namespace Pridavex.SB.VSAInterop.AgentProcedure
{
    /// <summary>
    /// Script is a collection of actions (actually an action list) that is executed
    /// by the system when an agent is scheduled to do so
    /// </summary>
    public abstract class Script
    {
        /// <summary>
        /// Creates a new, empty, script with a random ID
        /// </summary>
        public Script()
        {
            // A new script starts in Then mode with empty lists, so Add() fills Actions until
            // Else() is called.
            Created = false;
            InThenBranch = true;
            Actions = new List<ScriptAction>();
            ElseActions = new List<ScriptAction>();
            ScriptDoneActions = new List<ScriptDoneAction>();
        }

        /// <summary>
        /// THis should remain static so that a scriptable execution can
        /// call this cmd, in this case script rand values will be unique.
        /// </summary>
        private static Random randomizer = new Random();

        /// <summary>
        /// Longest name written to scriptIdTab; CreateScript cuts longer names to this many
        /// characters.
        /// </summary>
        private const int MAX_SCRIPT_NAME_LENGTH = 260;

        /// <summary>
        /// Creates a new script with the specified ID and Name
        /// </summary>
        public Script(int id, string name)
            : this()
        {
            Id = id;
            Name = name;
        }

        public Script(string name)
            : this()
        {
            Name = name;
        }

        private long m_id;
        /// <summary>
        /// unique id for this script
        /// </summary>
        public long Id
        {
            // The id is drawn on first read unless it was set beforehand, so just reading it
            // (ToString included) can query the database.
            get
            {
                if (m_id == 0L)
                {
                    // We must find an un-used ID
                    do
                    {
                        // NextDouble printed with eight decimals, e.g. 0.04712345 gives
                        // "0.04712345", characters 2 to 9 are "04712345", so the id is 4712345;
                        // ids fall between 0 and 99999999. It redraws until scriptIdTab has no row
                        // with that id.
                        m_id = Convert.ToInt64(randomizer.NextDouble().ToString("F8").Substring(2, 8));
                    } while (IsScriptIdInUse(m_id));
                }
                return m_id;
            }
            set { m_id = value; }
        }

        /// <summary>
        /// True when scriptIdTab already holds at least one row with this id.
        /// </summary>
        private bool IsScriptIdInUse(long scriptId)
        {
            string sql = "SELECT COUNT(*) FROM scriptIdTab WHERE scriptId = @scriptId";

            var count = Convert.ToInt32(DB.GenericClient.ExecuteScalar(
                new SqlCommand(sql)
                {
                    Parameters = {
                        new SqlParameter("scriptId", scriptId)
                    }
                }));
            return count > 0;
        }

        /// <summary>
        /// Name of the script
        /// </summary>
        public string Name { get; set; }

        private ScriptIfCondition m_ifCondition;

        /// <summary>
        /// Has the script already been created in the DB
        /// </summary>
        protected bool Created { get; set; }

        /// <summary>
        /// The IfCondition for the script, nominally run to determine if the
        /// scripts other actions should be performed.  Defaults to IfTrue
        /// </summary>
        public ScriptIfCondition IfCondition
        {
            get
            {
                // When no condition is set, or it was set to null, an IfTrue bound to this script
                // is created and kept.
                if (m_ifCondition == null)
                {
                    m_ifCondition = new AgentProcedure.IfCondition.IfTrue();
                    m_ifCondition.Script = this;
                }
                return m_ifCondition;
            }
            set
            {
                m_ifCondition = value;
                // Null is accepted; the next read then supplies a fresh IfTrue.
                if (m_ifCondition != null)
                {
                    m_ifCondition.Script = this;
                }
            }
        }

        #region Fluent Interface

        /// <summary>
        /// Specifies the ScriptIfCondition to be used in this script.
        /// </summary>
        public Script If(ScriptIfCondition sif)
        {
            IfCondition = sif;
            return this;
        }

        /// <summary>
        /// Switches the script into Positive ("Then") mode: subsequent Action steps
        /// added via the Add() method will take effect if the IfCondition evaluates to TRUE.
        /// This is sometimes called "Then" mode.
        /// </summary>
        public Script Then()
        {
            InThenBranch = true;
            return this;
        }

        /// <summary>
        /// Switches the script into Negative ("Else") mode: subsequent Action steps
        /// added via the Add() method will take effect if the IfCondition evaluates to FALSE.  This is sometimes called
        ///  "Else" mode.
        /// </summary>
        public Script Else()
        {
            InThenBranch = false;
            return this;
        }

        /// <summary>
        /// Adds an action step to the script (in either "then" or "Else" mode) using the default setting where pocedure execution will stop if the action step fails.
        /// </summary>
        public Script Add(ScriptAction sa)
        {
            // Passing false means execution stops if this step fails.
            Add(sa, false);
            return this;
        }

        // This determines whether an action will be added when Add() is called.  If the flag is true, then the action
        // goes into the Actions collection; if false, it goes into the ElseAction collection.
        public bool InThenBranch
        {
            get;
            set;
        }

        /// <summary>
        /// Add an action step to the script (in either "then" or "else" mode), using the
        /// specified continueOnFailure setting.
        /// </summary>
        public Script Add(ScriptAction sa, bool continueOnFailure)
        {
            // Routes by the mode last chosen with Then() or Else(); Then is the default.
            if (InThenBranch)
            {
                AddAction(sa, continueOnFailure);
            }
            else
            {
                AddElseAction(sa, continueOnFailure);
            }
            return this;
        }
        #endregion

        /// <summary>
        /// The script action commands included in the "Then" block of the script (i.e. those steps that execute when the IfCondition is true)
        /// </summary>
        public IList<ScriptAction> Actions { get; set; }

        /// <summary>
        /// The script action commands included in the "else" block of the script (i.e. those steps that execute when the IfCondition is false)
        /// </summary>
        public IList<ScriptAction> ElseActions { get; set; }

        /// <summary>
        /// The current script action block being edited (either Actions or ElseActions, depending on value of InThenBranch).
        /// </summary>
        public IList<ScriptAction> CurrentActionBlock
        {
            get
            {
                if (InThenBranch)
                {
                    return Actions;
                }
                else
                {
                    return ElseActions;
                }
            }
        }

        /// <summary>
        /// Adds a new Action to the Script Action list.
        /// </summary>
        public Script AddAction(ScriptAction action)
        {
            // The back-reference is required: StepNumber, IsElseAction and InsertDB all read it.
            action.Script = this;
            Actions.Add(action);
            return this;
        }

        public Script AddAction(ScriptAction action, bool continueOnFailure)
        {
            // The flag is written on the action itself and replaces any earlier value.
            action.ContinueOnFailure = continueOnFailure;
            AddAction(action);
            return this;
        }

        /// <summary>
        /// Adds a new action to the ElseAction list
        /// </summary>
        public Script AddElseAction(ScriptAction action)
        {
            action.Script = this;
            ElseActions.Add(action);
            return this;
        }

        public Script AddElseAction(ScriptAction action, bool continueOnFailure)
        {
            action.ContinueOnFailure = continueOnFailure;
            AddElseAction(action);
            return this;
        }

        public List<ScriptDoneAction> ScriptDoneActions { get; set; }

        public Script AddScriptDoneAction(ScriptDoneAction s)
        {
            // Binds the done action to this script before keeping it.
            s.Script = this;
            ScriptDoneActions.Add(s);
            return this;
        }

       

        public Script RegisterScriptDoneAction(Callback callbackOn, string page)
        {
            ScriptDoneAction s = new ScriptDoneAction(callbackOn, page);
            s.Script = this;
            ScriptDoneActions.Add(s);
            return this;
        }

        #region Object overrides
        public override string ToString()
        {
            // Reading Id and IfCondition here may draw a new id or create the default IfTrue.
            return string.Format("Script #{0} '{1}' {2}, {3} Action steps, {4} ElseAction steps",
                Id, Name, IfCondition, Actions.Count, ElseActions.Count);
        }
        #endregion

        public string ToFormattedString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Script #" + Id + "  '" + Name + "'");
            sb.AppendLine("---------------------------------------------------------------");
            sb.AppendLine("IF " + IfCondition.ToString());
            sb.AppendLine("THEN ");
            foreach (ScriptAction sa in Actions)
            {
                // Labels such as "    3)" are padded to 7 characters so the action text lines up;
                // "    12)" is exactly 7.
                sb.AppendLine(string.Format("    {0})", sa.StepNumber).PadRight(7) + sa.ToString());
            }
            // ELSE is printed only when there are else steps; IF is always printed because
            // IfCondition never returns null.
            if (ElseActions.Count > 0)
            {
                sb.AppendLine("ELSE ");
            }
            foreach (ScriptAction sa in ElseActions)
            {
                sb.AppendLine(string.Format("    {0})", sa.StepNumber).PadRight(7) + sa.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// For a script to be delete automatically when CreateScript is called, the value
        /// of this property must be explicitly set to true
        /// </summary>
        protected virtual bool ShouldDeleteScriptByName { get; set; }

        /// <summary>
        /// For a script to be delete automatically when CreateScript is called, the value
        /// of this property must be explicitly set to true
        /// </summary>
        protected virtual bool ShouldDeleteScriptById { get; set; }


        /// <summary>
        /// Performs any last minute checking/configuration needed and deletes
        /// the script by name and/or id if configured to do so
        /// </summary>
        protected virtual void PrepareForCreate()
        {
            // No config check need currently for base class
        }

        /// <summary>
        /// Creates the script that has been constructed, overwriting any script that
        /// matches using the name or ID assigned to this script.  Once script is created,
        /// it may either be scheduled on an agent
        /// </summary>
        public void CreateScript()
        {
            // Runs first so subclasses can adjust settings, including the delete flags read next.
            PrepareForCreate();

            // Delete script with the same name, if it exists
            if (ShouldDeleteScriptByName)
            {
                // These deletes run before any insert below, so they cannot remove the rows this
                // call writes.
                ScriptUtilities.DeleteScriptByName(Name);
            }

            if (ShouldDeleteScriptById)
            {
                ScriptUtilities.DeleteScriptById(Id);
            }



            // The header row goes in first, then the condition, Then steps, Else steps and done
            // actions. Each step number is the action's position in its list at this moment.
            string sql = "INSERT INTO scriptIdTab (scriptId, scriptName)"
                            + " VALUES (@scriptId, @scriptName)"
                            ;

            SqlCommand cmd = new SqlCommand(sql);
            // Names longer than 260 characters are cut, e.g. a 300-character name stores its first
            // 260; a null Name throws here.
            cmd.Parameters.AddRange(new[]{
               new System.Data.SqlClient.SqlParameter("scriptId", Id),
                new System.Data.SqlClient.SqlParameter("scriptName", Name.Substring(0, Math.Min(Name.Length, MAX_SCRIPT_NAME_LENGTH)))
            });



            DB.GenericClient.ExecuteNonQuery(cmd);


            IfCondition.InsertDB();

            foreach (ScriptAction a in Actions)
            {
                a.InsertDB();
            }

            foreach (ScriptAction a in ElseActions)
            {
                a.InsertDB();
            }

            foreach (ScriptDoneAction sda in ScriptDoneActions)
            {
                sda.InsertDB();
            }

            // Set only after every insert has returned, so if one throws, the Schedule methods
            // will call CreateScript again.
            Created = true;
        }
        public long ScheduleFirst(string agentGuid)
        {
            return ScheduleFirst(agentGuid, null, null, null, null);
        }
        public long ScheduleFirst(string agentGuid, string actionAdmin)
        {
            return ScheduleFirst(agentGuid, actionAdmin, null, null, null);
        }

        public long ScheduleFirst(string agentGuid, int? runCount, int? logLevel, TimeSpan? execPeriod)
        {
            return ScheduleFirst(agentGuid, null, runCount, logLevel, execPeriod);
        }

        /// <summary>
        /// Fixed date sent by ScheduleFirst in place of the current time, together with the
        /// high-priority channel.
        /// </summary>
        private readonly DateTime SCHEDULE_FIRST_DATE = new DateTime(1970, 1, 1);

        public long ScheduleFirst(string agentGuid, string actionAdmin, int? runCount, int? logLevel, TimeSpan? execPeriod)
        {
            // The Schedule methods create the script on first use; later calls reuse the rows
            // already written.
            if (!Created)
            {
                CreateScript();
            }
            return ClassicScheduler.ScheduleScript(Id, agentGuid,
                SCHEDULE_FIRST_DATE, runCount, logLevel, execPeriod, actionAdmin,
                ClassicScheduler.HIGH_PRIORITY_CHANNEL);
        }

        public long ScheduleOn(string agentGuid)
        {
            // Uses the local time of this machine.
            return ScheduleOn(agentGuid, DateTime.Now, null);
        }

        public long ScheduleOn(string agentGuid, string actionAdmin)
        {
            return ScheduleOn(agentGuid, DateTime.Now, actionAdmin);
        }

        public long ScheduleOn(string agentGuid, DateTime when)
        {
            return ScheduleOn(agentGuid, when, null);
        }

        public long ScheduleOn(string agentGuid, DateTime when, string actionAdmin)
        {
            if (!Created)
            {
                CreateScript();
            }
            return ClassicScheduler.ScheduleScript(Id, agentGuid, when, null, null, null, actionAdmin);
        }
        /// <summary>
        /// This overload sends no action admin.
        /// </summary>
        public long ScheduleOn(string agentGuid, DateTime when, int? runCount, int? logLevel, TimeSpan? execPeriod)
        {
            if (!Created)
            {
                CreateScript();
            }
            return ClassicScheduler.ScheduleScript(Id, agentGuid, when, runCount, logLevel, execPeriod);
        }

        public static string GetScriptNameFromId(long scriptId)
        {
            string sql = "SELECT scriptName from scriptIdTab WHERE scriptId = @scriptId";


            // When no row matches, Convert.ToString turns the null result into an empty string,
            // not null.
            return Convert.ToString(DB.GenericClient.ExecuteScalar(
                new SqlCommand(sql)
                {
                    Parameters = {
                       new System.Data.SqlClient.SqlParameter("scriptId", scriptId)                        
                 }}));
        }

        /// <summary>
        /// Get the script id for scripts with the given name,
        /// the one with the lowest id number
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns>null if no scripts exist with the given name</returns>
        public static long? GetScriptIdFromName(string scriptName)
        {
            string sql = "SELECT TOP 1 scriptId from scriptIdTab WHERE scriptName = @scriptName ORDER by scriptId";

            var result = DB.GenericClient.ExecuteScalar(
                new SqlCommand(sql)
                {
                    Parameters = {
                       new System.Data.SqlClient.SqlParameter("scriptName", scriptName)                        
                }});
            // ExecuteScalar gives null when no row matches and DBNull when the column is null;
            // both map to null.
            if (result == null || result is DBNull)
            {
                return null;
            }
            else
            {
                return Convert.ToInt64(result);
            }
        }

        /// <summary>
        /// Removes the scriptDoneAction from the given scriptId.
        ///  If there is no scriptDoneAction, then no action takes place.
        /// </summary>
        /// <param name="scriptId"></param>
        public static void RemoveScriptDoneAction(long scriptId)
        {
            // Removes every done action of the script; zero matching rows is not an error.
            string sql = "DELETE from scriptDoneAction WHERE scriptId = @scriptId";

            DB.GenericClient.ExecuteNonQuery(
                new SqlCommand(sql)
                {
                    Parameters = {
                       new SqlParameter("scriptId", scriptId)
                 }});
        }
    }
}
