/*
 * Maps profile rules to rows of solmezaRule and converts ProfileRuleType to and from its name in
 * JSON. The converter is attached to the Type property of both ProfileRule and FileSelectionRule,
 * so rule types appear in JSON as names and are parsed back without regard to case. A ProfileRule
 * is loaded either by guid through its constructor or, for one profile, as all include or all
 * exclude rules through LoadRulesForProfile. Rules are deleted by guid, and Save inserts a row.
 * Because the database also stores the type as its name, a renamed enum member no longer loads
 * from existing rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Valtania.DB.SQL;
using Valtania.Diagnostics;
using SOLMEZA.WebLib.VSAInteropWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLMEZA.WebLib.Object
{
    public class ProfileRuleTypeConvertor : JsonConverter
    {
        /// <summary>
        /// Json.NET asks this before using the converter for a type that is not bound through an
        /// attribute; only ProfileRuleType qualifies.
        /// </summary>
        public override bool CanConvert( Type objectType )
        {
            return objectType == typeof(ProfileRuleType);
        }

        /// <summary>
        /// A JSON null returns null, and a string is parsed by name without regard to case, so a
        /// lowercased member name yields the same value. Any other token, such as a number, throws.
        /// </summary>
        public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer )
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            else if (reader.TokenType == JsonToken.String && objectType == typeof(ProfileRuleType))
            {
                return (ProfileRuleType)Enum.Parse(typeof(ProfileRuleType), reader.Value.ToString(), true);
            }
            else
            {
                throw new Exception("ReadJson() : Unexpected token when parsing enum RuleType.");
            }
        }

        public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
        {
            try
            {
                // Rejects values outside the enum. For example, an integer cast to ProfileRuleType
                // that matches no member throws here instead of writing a number.
                if (!Enum.IsDefined(typeof(ProfileRuleType), value))
                {
                    throw new Exception(" WriteJson() : Value is not a RuleType.");
                }

                ProfileRuleType ruleType = (ProfileRuleType)value;
                // Writes the member name, which is the form ReadJson expects.
                writer.WriteValue(ruleType.ToString());
            }
            catch( Exception ex )
            {
                throw ex;
            }
        }
    }

    public class ProfileRule
    {
        [JsonProperty( PropertyName = "guid" )]
        public Guid RuleGuid { get; set; }
        /// <summary>
        /// The owning profile's guid is kept out of JSON and is filled from the database or from
        /// the caller.
        /// </summary>
        [JsonIgnore]
        public Guid ProfileGuid { get; set; }
        [JsonProperty( PropertyName = "shouldInclude" )]
        public bool ShouldInclude { get; set; }
        [JsonProperty( PropertyName = "type" )]
        [JsonConverter( typeof( ProfileRuleTypeConvertor ) )]
        public ProfileRuleType Type { get; set; }
        [JsonProperty( PropertyName = "argument" )]
        public string Argument { get; set; }

        public ProfileRule()
        {
        }

        /// <summary>
        /// Loads one rule from solmezaRule by guid. If no row matches, every field except RuleGuid
        /// keeps its default value. Any failure, including an unknown rule type name, is rethrown
        /// as ProfileRuleCtorError.
        /// </summary>
        public ProfileRule( Guid guid )
        {
            try
            {
                RuleGuid = guid;

                string q = @"SELECT
												profileGuid,
												shouldInclude,
												ruleType,
												argument
											FROM
												solmezaRule
											WHERE
												guid = @guid";

                DataTable table = SQLClientExecute.FillOperation( q, new SQLParams().Add( "guid", RuleGuid ) );

                foreach( DataRow row in table.Rows )
                {
                    ProfileGuid = (Guid)row["profileGuid"];
                    ShouldInclude = Convert.ToBoolean( row["shouldInclude"] );
                    Type = (ProfileRuleType) Enum.Parse( typeof( ProfileRuleType ), Convert.ToString( row["ruleType"] ), true );
                    Argument = Convert.ToString( row["argument"] );
                }
            }
            catch( Exception ex )
            {
                throw new ProfileRuleCtorError( "ProfileRule() Failed", ex );
            }
        }

        /// <summary>
        /// Returns the rules of one profile whose shouldInclude equals isInclude. The flag and the
        /// profile guid on each rule come from the arguments, not from the row. When no rows match,
        /// the result is an empty list.
        /// </summary>
        public static List<ProfileRule> LoadRulesForProfile( Guid profileGuid, bool isInclude )
        {
            try
            {
                string q = @"	SELECT
												guid,
												ruleType,
												argument
											FROM
												solmezaRule
											WHERE
												profileGuid = @profileGuid
											AND
												shouldInclude = @shouldInclude";

                DataTable table = SQLClientExecute.FillOperation(q,
                                                                new SQLParams()
                                                                 .Add("profileGuid", profileGuid)
                                                                 .Add("shouldInclude", isInclude));

                List<ProfileRule> rules = new List<ProfileRule>();
                foreach (DataRow row in table.Rows)
                {
                    ProfileRule rule = new ProfileRule
                    {
                        RuleGuid = (Guid) row["guid"],
                        ProfileGuid = profileGuid,
                        ShouldInclude = isInclude,
                        Type = (ProfileRuleType) Enum.Parse( typeof( ProfileRuleType ), Convert.ToString(row["ruleType"]), true),
                        Argument = Convert.ToString( row["argument"] )
                    };

                    rules.Add(rule);
                }

                return rules;
            }
            catch (Exception ex)
            {
                throw new LoadRulesForProfileError("LoadRule() Failed", ex);
            }
        }

        /// <summary>
        /// Removes the row with this guid from solmezaRule; failures are rethrown as
        /// DeleteProfileRuleError.
        /// </summary>
        public static void DeleteProfileRule( Guid ruleGuid )
        {
            try
            {
                string q = @"DELETE from solmezaRule WHERE guid = @guid";

                SQLClientExecute.NonQueryOperation( q, new SQLParams().Add( "guid", ruleGuid ) );
            }
            catch( Exception ex )
            {
                throw new DeleteProfileRuleError( "DeleteProfileRule() Failed", ex );
            }
        }

        public void Save()
        {
            try
            {
                // An empty guid is replaced by a new one, and that guid stays on the object after
                // the insert.
                if( RuleGuid == Guid.Empty )
                {
                    RuleGuid = Guid.NewGuid();
                }

                // Unlike FileSelectionRule.Save, this path only inserts and has no update branch,
                // so saving a rule whose guid already has a row adds another insert attempt with
                // that guid.
                string q = @"	INSERT INTO solmezaRule
														( guid,  profileGuid,  shouldInclude,  ruleType,  argument)
													VALUES
														(@guid, @profileGuid, @shouldInclude, @ruleType, @argument)";

                // shouldInclude is sent as 1 or 0 and ruleType as its name, which matches the
                // parsing in the constructor and LoadRulesForProfile.
                SQLClientExecute.NonQueryOperation( q,
                                                    new SQLParams()
                                                     .Add( "guid", RuleGuid )
                                                     .Add( "profileGuid", ProfileGuid )
                                                     .Add( "shouldInclude", ShouldInclude ? 1 : 0 )
                                                     .Add( "ruleType", Type.ToString() )
                                                     .Add( "argument", Argument ) );
            }
            catch( Exception ex )
            {
                throw new SaveProfileRuleError( "Save() Failed", ex );
            }
        }
    }

}
