/*
 * Stores the include and exclude rules of a file selection in solmezaFileSelectionRule and defines
 * their JSON shape. FileSelection.Load fills its two lists through LoadRulesForFileSelection.
 * FileSelection.SaveWithLocking first deletes every rule row of the selection, then stamps each
 * rule with the selection guid and include flag and calls Save on it. FileSelectionGuid is not
 * written to JSON, because in the selection's file each rule sits inside the selection object that
 * carries that guid. Database failures are rethrown as rule-specific error types, with the cause
 * as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Valtania.DB.SQL;
using Newtonsoft.Json;

namespace SOLMEZA.WebLib.Object
{
    public class FileSelectionRule
    {
        private ProfileRuleType m_type;

        [JsonProperty(PropertyName = "guid")]
        public Guid RuleGuid { get; set; }

        [JsonIgnore]
        public Guid FileSelectionGuid { get; set; }

        [JsonProperty(PropertyName = "shouldInclude")]
        public bool ShouldInclude { get; set; }


        /// <summary>
        /// Written as the enum member's name through ProfileRuleTypeConvertor, and read back
        /// without regard to case.
        /// </summary>
        [JsonProperty(PropertyName = "type"), JsonConverter(typeof( ProfileRuleTypeConvertor ))]
        public ProfileRuleType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        [JsonProperty(PropertyName = "argument")]
        public string Argument { get; set; }


        /// <summary>
        /// Used by the object initializer in LoadRulesForFileSelection; Json.NET also uses a public
        /// parameterless constructor when one exists.
        /// </summary>
        public FileSelectionRule()
        {
        }

        /// <summary>
        /// RuleGuid is set before the query runs. If no row matches, the object keeps that guid
        /// with an empty FileSelectionGuid, ShouldInclude false, default(ProfileRuleType) and a
        /// null Argument. Any failure, including an unknown rule type name, is rethrown as
        /// FileSelectionRuleCtorError.
        /// </summary>
        public FileSelectionRule(Guid guid)
        {
            try
            {
                RuleGuid = guid;

                string q = @"SELECT
												fileSelectionGuid,
												shouldInclude,
												ruleType,
												argument
											FROM
												solmezaFileSelectionRule
											WHERE
												guid = @guid";

                DataTable table = SQLClientExecute.FillOperation(q, new SQLParams().Add("guid", RuleGuid));

                foreach( DataRow row in table.Rows )
                {
                    // The cast needs a Guid value; a DBNull in this column throws
                    // InvalidCastException, which the catch wraps.
                    FileSelectionGuid = (Guid) row["fileSelectionGuid"];
                    ShouldInclude = Convert.ToBoolean( row["shouldInclude"] );
                    // ruleType holds the name that Save wrote from Type.ToString(). Parsing
                    // ignores case, and a name the enum does not define throws.
                    Type = (ProfileRuleType) Enum.Parse( typeof( ProfileRuleType ), Convert.ToString( row["ruleType"] ), true );
                    Argument = Convert.ToString( row["argument"] );
                }
            }
            catch( Exception ex )
            {
                throw new FileSelectionRuleCtorError( "ProfileRule() Failed", ex );
            }
        }

        /// <summary>
        /// FileSelection.Load calls this once with true and once with false. The include flag and
        /// the selection guid on each rule are copied from the arguments rather than read from the
        /// row. When no rows match, the result is an empty list, not null.
        /// </summary>
        public static List<FileSelectionRule> LoadRulesForFileSelection( Guid fileSelectionGuid, bool shouldInclude )
        {
            try
            {
                string q = @"	SELECT
												guid,
												ruleType,
												argument
											FROM
												solmezaFileSelectionRule
											WHERE
												fileSelectionGuid = @fileSelectionGuid
											AND
												shouldInclude = @shouldInclude";

                DataTable table = SQLClientExecute.FillOperation(q,
                                                                new SQLParams()
                                                                 .Add("fileSelectionGuid", fileSelectionGuid)
                                                                 .Add("shouldInclude", shouldInclude));

                List<FileSelectionRule> rules = new List<FileSelectionRule>();
                foreach (DataRow row in table.Rows)
                {
                    FileSelectionRule rule = new FileSelectionRule
                    {
                        RuleGuid = (Guid) row["guid"],
                        FileSelectionGuid = fileSelectionGuid,
                        ShouldInclude = shouldInclude,
                        Type = (ProfileRuleType) Enum.Parse( typeof( ProfileRuleType ), Convert.ToString(row["ruleType"]), true ),
                        Argument = Convert.ToString( row["argument"] )
                    };

                    rules.Add(rule);
                }

                return rules;
            }
            catch (Exception ex)
            {
                throw new LoadRulesForFileSelectionError("LoadFileSelectionRule() Failed", ex);
            }
        }

        public static void DeleteFileSelectionRule(Guid ruleGuid)
        {
            try
            {
                string q = "DELETE from solmezaFileSelectionRule WHERE guid = @guid";

                SQLClientExecute.NonQueryOperation(q, new SQLParams().Add("guid", ruleGuid));
            }
            catch (Exception ex)
            {
                throw new DeleteFileSelectionRuleError("DeleteProfileRule() Failed", ex);
            }
        }

        public void Save()
        {
            try
            {
                string q;
                // A rule with no guid gets a new one and a plain INSERT. The guid stays on the
                // object, so a second Save takes the update path.
                if( RuleGuid == Guid.Empty )
                {
                    RuleGuid = Guid.NewGuid();
                    q = @"	INSERT INTO solmezaFileSelectionRule
															( guid,  fileSelectionGuid,  shouldInclude,  ruleType,  argument)
														VALUES
															(@guid, @fileSelectionGuid, @shouldInclude, @ruleType, @argument)";
                }
                else
                {
                   // Worked case: FileSelection.SaveWithLocking has already deleted all rule rows
                   // of the selection, so a rule loaded earlier with guid G matches no row.
                   // @@ROWCOUNT is then 0, and the INSERT re-creates the row under the same G. If
                   // a row with G still exists, it is updated in place, even when that moves it to
                   // another selection.
                   q = @"	UPDATE
														solmezaFileSelectionRule
													SET
														fileSelectionGuid = @fileSelectionGuid,
														shouldInclude = @shouldInclude,
														ruleType = @ruleType,
														argument = @argument
													WHERE
														guid = @guid
												IF @@ROWCOUNT = 0
													INSERT INTO solmezaFileSelectionRule
															( guid,  fileSelectionGuid,  shouldInclude,  ruleType,  argument)
														VALUES
															(@guid, @fileSelectionGuid, @shouldInclude, @ruleType, @argument)";
                }

                // shouldInclude is sent as 1 or 0 and ruleType as the member name, which matches
                // how both load paths parse them.
                SQLClientExecute.NonQueryOperation( q,
                                                    new SQLParams()
                                                    .Add( "guid", RuleGuid)
                                                    .Add( "fileSelectionGuid", FileSelectionGuid)
                                                    .Add( "shouldInclude", ShouldInclude ? 1 : 0 )
                                                    .Add( "ruleType", Type.ToString() )
                                                    .Add( "argument", Argument ) );
            }
            catch( Exception ex )
            {
                throw new SaveFileSelectionRuleError( "Save() Failed", ex );
            }
        }
    }
}
