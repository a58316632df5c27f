/*
 * Gathers the prompts an agent procedure asks the user for, including those of procedures it runs,
 * and writes the answers back. GetPromptForScript walks scriptThenElse: it reads the script's
 * GetVariable steps of the ScriptPrompt type, then recurses into each ExecuteScript child.
 * SaveToScriptPromptVars stores each Variable's Value as a row for a script assignment, and
 * SaveToHermesEvent writes the same values into a scheduled event's XML data. The JsonProperty
 * names shape how the type appears in JSON.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Collections.Generic;
using System.Text;

using Pridavex.SB.VSAInterop;
using Pridavex.SB.VSAInterop.DB;

using Newtonsoft.Json;

namespace Pridavex.SB.VSAInterop.AgentProcedure
{
    public class ScriptPrompt
    {
        [JsonProperty(PropertyName = "scriptId")]
        public long ScriptId { get; set; }
        /// <summary>
        /// Not stored: it is looked up from ScriptId on every read, including when serialized to
        /// JSON.
        /// </summary>
        [JsonProperty(PropertyName = "scriptName")]
        public string ScriptName { get { return Script.GetScriptNameFromId(ScriptId); } }
        [JsonProperty(PropertyName = "variables")]
        public List<Variable> Variables { get; set; }

        public ScriptPrompt()
        {
            Variables = new List<Variable>();
        }

        /// <summary>
        /// Works depth first: the script's own prompts come first, then each child's in row order.
        /// The visited set is shared by the whole walk, so a cycle stops and a script reached by
        /// two paths contributes once. For example, if 10 runs 20 and 30 and both run 40, then 40's
        /// prompts appear only under 20. Names repeated across scripts are not merged. Returns null
        /// when the whole tree has no prompts.
        /// </summary>
        public static ScriptPrompt GetPromptForScript(long scriptId, HashSet<long> visited = null)
        {
            List<Variable> variables = new List<Variable>();
            if (visited == null)
            {
                visited = new HashSet<long>();
            }
            // Marked before recursing so that a child which runs this script again is skipped.
            visited.Add(scriptId);
            String sql = @"
				SELECT
					teFuncParam2 AS promptText,
					teFuncParam3 AS variableName
				FROM
					scriptThenElse
				WHERE
					scriptId = @scriptId
						AND
					teFunc = @getVariable
						AND
					teFuncParam1 = @scriptPrompt
						AND
					teFuncParam2 IS NOT NULL
						AND
					teFuncParam3 IS NOT NULL";

            SqlCommand command = new SqlCommand(sql);
            command.Parameters.AddRange(new SqlParameter[]{
				new SqlParameter("scriptId", scriptId),
				new SqlParameter("getVariable", (int)ScriptAction.ActionTypeEnum.GetVariable),
				new SqlParameter("scriptPrompt", (int)Action.DefineVariableBase.VariableTypeEnum.ScriptPrompt)
			});

            DataTable tblScriptPrompt = GenericClient.ExecuteDataTable(command);

            foreach (DataRow row in tblScriptPrompt.Rows)
            {
                Variable variable = new Variable();
                variable.Name = Convert.ToString(row["variableName"]);
                variable.PromptText = Convert.ToString(row["promptText"]);
                variables.Add(variable);
            }

            sql = @"
						SELECT
							teFuncParam1 AS childScriptId
						FROM
							scriptThenElse
						WHERE
							scriptId = @scriptId
								AND
							teFunc = @executeScript
								AND
							teFuncParam1 IS NOT NULL";

            command = new SqlCommand(sql);
            command.Parameters.AddRange(new SqlParameter[]{
				new SqlParameter("scriptId", scriptId),
				new SqlParameter("executeScript", (int)ScriptAction.ActionTypeEnum.ExecuteScript)
			});

            DataTable tblScriptExecute = GenericClient.ExecuteDataTable(command);

            foreach (DataRow row in tblScriptExecute.Rows)
            {
                long childScriptId;
                // The child ID is read as text from a parameter column; values that do not parse
                // as a long are skipped.
                if (long.TryParse(Convert.ToString(row["childScriptId"]), out childScriptId) && !visited.Contains(childScriptId))
                {
                    ScriptPrompt prompt = ScriptPrompt.GetPromptForScript(childScriptId, visited);
                    // A child without prompts returns null and contributes nothing.
                    if (prompt != null && prompt.Variables != null)
                    {
                        variables.AddRange(prompt.Variables);
                    }
                }
            }

            // Callers get null rather than an empty prompt list.
            if (variables.Count == 0)
            {
                return null;
            }

            return new ScriptPrompt()
            {
                ScriptId = scriptId,
                Variables = variables
            };
        }

        /// <summary>
        /// Inserts one row per variable, with no check for existing rows; a null Value is stored as
        /// SQL NULL.
        /// </summary>
        public void SaveToScriptPromptVars(long scriptAssignmentId)
        {
            if (Variables != null)
            {
                foreach (Variable variable in Variables)
                {
                    string sql = @"
							INSERT INTO scriptPromptVars
								( scriptAssignmentId,  varName,  varValue)
							VALUES
								(@scriptAssignmentId, @varName, @varValue)";
                    SqlCommand command = new SqlCommand(sql);
                    command.Parameters.AddRange(new SqlParameter[]{
						new SqlParameter("scriptAssignmentId", scriptAssignmentId),
						new SqlParameter("varName", variable.Name),
						new SqlParameter("varValue", (object)variable.Value ?? System.DBNull.Value)
					});
                    GenericClient.ExecuteNonQuery(command);
                }
            }
        }

        /// <summary>
        /// Encodes every variable as ~~name||value, so a=1 and b=2 give ~~a||1~~b||2, and puts that
        /// text into the event's scriptPromptVars element.
        /// </summary>
        public void SaveToHermesEvent(long orgCalendarScheduleId)
        {
            StringBuilder sbScriptPromptVars = new StringBuilder();
            if (Variables != null)
            {
                foreach (Variable variable in Variables)
                {
                    sbScriptPromptVars.Append("~~");
                    sbScriptPromptVars.Append(variable.Name);
                    sbScriptPromptVars.Append("||");
                    sbScriptPromptVars.Append(variable.Value);
                }
            }

            string sql;
            SqlCommand command;

            sql = @"
					SELECT
						ISNULL(data, '')
					FROM
						Hermes.Event
					WHERE
						orgCalendarScheduleId = @orgCalendarScheduleId";
            command = new SqlCommand(sql);
            command.Parameters.AddRange(new SqlParameter[]{
				new SqlParameter("orgCalendarScheduleId", orgCalendarScheduleId)
			});

            // A missing event or empty data ends the method without writing anything.
            string strEventData = Convert.ToString(GenericClient.ExecuteScalar(command));

            if (!string.IsNullOrEmpty(strEventData))
            {
                XmlDocument docEventData = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the stored XML are
                // not fetched.
                docEventData.XmlResolver = null;
                docEventData.LoadXml(strEventData);
                // The data must contain a scriptPromptVars element somewhere. The first one found
                // has its content replaced, and if none exists the next line throws on the null
                // node.
                XmlNode scriptPromptVarsNode = docEventData.SelectSingleNode("//scriptPromptVars");
                scriptPromptVarsNode.InnerText = sbScriptPromptVars.ToString();
                strEventData = docEventData.OuterXml;

                sql = @"
						UPDATE
							Hermes.Event
						SET
							data = @data
						WHERE
							orgCalendarScheduleId = @orgCalendarScheduleId";
                command = new SqlCommand(sql);
                command.Parameters.AddRange(new SqlParameter[]{
					new SqlParameter("orgCalendarScheduleId", orgCalendarScheduleId),
					new SqlParameter("data", strEventData)
				});
                GenericClient.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// CompareTo orders by Name with culture-aware string.Compare, so sorting a list of these
        /// sorts by variable name. The argument must be a Variable, or the cast throws.
        /// </summary>
        public struct Variable : IComparable
        {
            [JsonProperty(PropertyName = "name")]
            public string Name;
            [JsonProperty(PropertyName = "promptText", NullValueHandling = NullValueHandling.Ignore)]
            public string PromptText;
            [JsonProperty(PropertyName = "value")]
            public string Value;

            public int CompareTo(object obj)
            {
                Variable variable = (Variable)obj;
                return string.Compare(this.Name, variable.Name);
            }
        }
    }
}
