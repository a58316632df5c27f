/*
 * Holds one profile's settings: its name, include and exclude rule lists, a file-size cap, and
 * daily bandwidth and CPU throttle windows. It moves them between the solmezaProfile table, the
 * rule rows handled by ProfileRule, and a per-profile JSON file. Static methods list, soft-delete
 * and rename rows by Guid without building full objects. Load fills an instance from its row and
 * its rule rows, and Save inserts or updates the row, replaces every rule row, then writes the
 * JSON file. Whether Save inserts depends on NewProfile, which the lazily generated Guid sets, and
 * Guids below a fixed threshold mark shared stock profiles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Valtania.DB.SQL;
using Valtania.Diagnostics;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Synchronization;
using SOLMEZA.WebLib.VSAInteropWrapper;
using Newtonsoft.Json;

namespace SOLMEZA.WebLib.Object
{
    public class Profile : IFactoryObject
    {
        const short c_maxHours = 23;
        const short c_maxMinutes = 59;
        /// <summary>
        /// Set when the Guid getter has to invent a Guid, or by internal callers through
        /// NewProfile; SaveWithLocking reads it to choose INSERT over UPDATE.
        /// </summary>
        internal bool m_newProfile = false;

        /// <summary>
        /// Empty means the profile has no identity yet; the first read of Guid replaces it.
        /// </summary>
        private Guid m_profileGuid = System.Guid.Empty;

        [JsonProperty(PropertyName = "guid")]
        public Guid Guid
        {
            // Reading Guid has a side effect: on an empty value it generates a new one and marks
            // the profile new. Load, Save, IsModifiable and JSON output therefore all give an
            // unsaved profile its identity on first touch.
            get
            {
                if (m_profileGuid == System.Guid.Empty)
                {
                    m_profileGuid = System.Guid.NewGuid();
                    NewProfile = true;
                }

                return m_profileGuid;
            }
            // Setting a Guid does not clear the new flag, so a profile given a known Guid here
            // counts as existing unless NewProfile was already set.
            set { m_profileGuid = value; }
        }

        [JsonIgnore]
        public bool NewProfile
        {
            // Also true while no Guid exists, so a fresh object counts as new even before the
            // getter has run.
            get { return m_newProfile || m_profileGuid == System.Guid.Empty; }
            internal set { m_newProfile = value; }
        }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonIgnore]
        public string PartitionId { get; set; }

        [JsonProperty(PropertyName = "includeRuleList", NullValueHandling = NullValueHandling.Ignore)]
        public List<ProfileRule> IncludeRuleList { get; internal set; }

        [JsonProperty(PropertyName = "excludeRuleList", NullValueHandling = NullValueHandling.Ignore)]
        public List<ProfileRule> ExcludeRuleList { get; internal set; }

        [JsonProperty(PropertyName = "shouldEnforceFileSizeMaximum", NullValueHandling = NullValueHandling.Ignore)]
        public bool ShouldEnforceFileSizeMaximum { get; set; }

        /// <summary>
        /// Kept out of the JSON directly; it is written and read through FileMaxSizeBytesAsString
        /// instead.
        /// </summary>
        [JsonIgnore]
        public Int64 FileMaxSizeBytes { get; set; }

        /// <summary>
        /// Json.NET honours JsonProperty on this protected member, so the size appears as a string,
        /// e.g. 1073741824 becomes "1073741824". Invariant culture keeps the digits free of locale
        /// separators, and on read Int64.Parse throws for null or non-numeric text.
        /// </summary>
        [JsonProperty(PropertyName = "fileMaxSizeBytes", NullValueHandling = NullValueHandling.Ignore)]
        protected string FileMaxSizeBytesAsString
        {
            get { return FileMaxSizeBytes.ToString(CultureInfo.InvariantCulture); }
            set { FileMaxSizeBytes = Int64.Parse(value, CultureInfo.InvariantCulture); }
        }

        [JsonProperty(PropertyName = "shouldBandwidthThrottle", NullValueHandling = NullValueHandling.Ignore)]
        public bool ShouldBandwidthThrottle { get; set; }

        [JsonProperty(PropertyName = "bandwidthThrottlePercent", NullValueHandling = NullValueHandling.Ignore)]
        public Int16 BandwidthThrottlePercent
        {
            get { return m_bandwidthThrottlePercent; }
            set { m_bandwidthThrottlePercent = value; }
        }
        private Int16 m_bandwidthThrottlePercent = 0;

        /// <summary>
        /// The bandwidth window is stored as separate hour and minute parts. Load reads each one as
        /// a byte, so stored values must lie between 0 and 255.
        /// </summary>
        [JsonProperty(PropertyName = "bandwidthThrottleStartHour", NullValueHandling = NullValueHandling.Ignore)]
        public Int16 BandwidthThrottleStartHour
        {
            get { return m_bandwidthThrottleStartHour; }
            set { m_bandwidthThrottleStartHour = value; }
        }
        private Int16 m_bandwidthThrottleStartHour = 0;

        [JsonProperty(PropertyName = "bandwidthThrottleEndHour", NullValueHandling = NullValueHandling.Ignore)]
        public Int16 BandwidthThrottleEndHour
        {
            get { return m_bandwidthThrottleEndHour; }
            set { m_bandwidthThrottleEndHour = value; }
        }
        private Int16 m_bandwidthThrottleEndHour = 0;

        [JsonProperty(PropertyName = "bandwidthThrottleStartMinute", NullValueHandling = NullValueHandling.Ignore)]
        public Int16 BandwidthThrottleStartMinute
        {
            get { return m_bandwidthThrottleStartMinute; }
            set { m_bandwidthThrottleStartMinute = value; }
        }
        private Int16 m_bandwidthThrottleStartMinute = 0;

        [JsonProperty(PropertyName = "bandwidthThrottleEndMinute", NullValueHandling = NullValueHandling.Ignore)]
        public Int16 BandwidthThrottleEndMinute
        {
            get { return m_bandwidthThrottleEndMinute; }
            set { m_bandwidthThrottleEndMinute = value; }
        }
        private Int16 m_bandwidthThrottleEndMinute = 0;

        /// <summary>
        /// CPU throttling mirrors the bandwidth settings field for field: its own flag, a percent,
        /// and a start and end window.
        /// </summary>
        [JsonProperty(PropertyName = "shouldCpuThrottle", NullValueHandling = NullValueHandling.Ignore)]
        public bool ShouldCpuThrottle { get; set; }

        [JsonProperty(PropertyName = "cpuThrottlePercent", NullValueHandling = NullValueHandling.Ignore)]
        public Int16 CpuThrottlePercent
        {
            get { return m_cpuThrottlePercent; }
            set { m_cpuThrottlePercent = value; }
        }
        private Int16 m_cpuThrottlePercent = 0;

        [JsonProperty(PropertyName = "cpuThrottleStartHour", NullValueHandling = NullValueHandling.Ignore)]
        public Int16 CpuThrottleStartHour
        {
            get { return m_cpuThrottleStartHour; }
            set { m_cpuThrottleStartHour = value; }
        }
        private Int16 m_cpuThrottleStartHour = 0;

        [JsonProperty(PropertyName = "cpuThrottleEndHour", NullValueHandling = NullValueHandling.Ignore)]
        public Int16 CpuThrottleEndHour
        {
            get { return m_cpuThrottleEndHour; }
            set { m_cpuThrottleEndHour = value; }
        }
        private Int16 m_cpuThrottleEndHour = 0;

        [JsonProperty(PropertyName = "cpuThrottleStartMinute", NullValueHandling = NullValueHandling.Ignore)]
        public Int16 CpuThrottleStartMinute
        {
            get { return m_cpuThrottleStartMinute; }
            set { m_cpuThrottleStartMinute = value; }
        }
        private Int16 m_cpuThrottleStartMinute = 0;

        [JsonProperty(PropertyName = "cpuThrottleEndMinute", NullValueHandling = NullValueHandling.Ignore)]
        public Int16 CpuThrottleEndMinute
        {
            get { return m_cpuThrottleEndMinute; }
            set { m_cpuThrottleEndMinute = value; }
        }
        private Int16 m_cpuThrottleEndMinute = 0;

        /// <summary>
        /// Soft-delete flag: the row is kept and GetProfileList filters on it. It is not written to
        /// JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsDeleted { get; set; }

        [JsonProperty(PropertyName = "modifiable")]
        public bool IsModifiable
        {
            get
            {
                // A stock Guid such as 00000000-0000-0000-0000-000000000003 compares below the
                // threshold and is reported as not modifiable; anything at or above it is
                // editable. Reading Guid here also assigns one to a profile that has none yet.
                return Guid.CompareTo(s_nextAvailableStockProfileGuid) >= 0;
            }
        }

        /// <summary>
        /// Returns lightweight profiles visible to the admin's partition. Each one has only its
        /// Guid and name set; the other settings stay at defaults and the rule lists stay null
        /// until Load is called.
        /// </summary>
        public static Profile[] GetProfileList(AdminInfo adminInfo)
        {
            Contract.Assert(adminInfo != null, "AdminInfo required");

            List<Profile> result = new List<Profile>();

            // Matches rows of the caller's partition plus every stock profile in any partition,
            // skips soft-deleted rows, and sorts by name.
            string sql = @"	SELECT
									guid,
									name
								FROM
									solmezaProfile
								WHERE
									isDeleted = 0
										AND
									(partitionId = @partitionId
										OR
									 guid < @nextStockGuid)
								ORDER BY
									name";

            SQLParams sqlParams = new SQLParams();
            sqlParams.Add("partitionId", adminInfo.PartitionId);
            sqlParams.Add("nextStockGuid", s_nextAvailableStockProfileGuid);

            DataTable reader = SQLClientExecute.FillOperation(sql, sqlParams);

            foreach (DataRow row in reader.Rows)
            {
                // The Guid is assigned before anything reads it, so these objects are not marked
                // as new and a later Save would update rather than insert.
                Profile profile = new Profile
                {
                    Guid = new Guid(Convert.ToString(row["guid"])),
                    Name = Convert.ToString(row["name"])
                };

                result.Add(profile);
            }
            
            // An empty table yields an empty array, not null.
            return result.ToArray();
        }

        /// <summary>
        /// Soft delete by Guid: only the isDeleted flag changes, and rule rows and the JSON file
        /// are left as they are. A Guid with no row updates nothing and raises no error, while any
        /// failure is rethrown as DeleteProfileError with the cause as inner exception.
        /// </summary>
        public static void DeleteBackupProfile(Guid guid)
        {
            try
            {
                string sql = "UPDATE solmezaProfile SET isDeleted = 1 WHERE guid = @guid";

                SQLParams sqlParams = new SQLParams();
                sqlParams.Add("guid", guid);

                SQLClientExecute.NonQueryOperation(sql, sqlParams);
            }
            catch (Exception exc)
            {
                throw new DeleteProfileError("DeleteBackupProfile Failed", exc);
            }
        }

        /// <summary>
        /// Changes only the name column. The JSON file is not rewritten here, so it keeps the old
        /// name until the next SaveToJSONFile.
        /// </summary>
        public static void RenameBackupProfile(Guid guid, string newName)
        {
            try
            {
                string sql = "UPDATE solmezaProfile SET name = @newName WHERE guid = @guid";

                SQLParams sqlParams = new SQLParams();
                sqlParams.Add("guid", guid);
                sqlParams.Add("newName", newName);

                SQLClientExecute.NonQueryOperation(sql, sqlParams);
            }
            catch (Exception exc)
            {
                throw new RenameProfileError("RenameBackupProfile Failed", exc);
            }
        }

        public Profile()
        {
        }

        /// <summary>
        /// Fills this instance from the row whose guid matches, then replaces both rule lists from
        /// ProfileRule. If no row matches, the scalar properties keep their current values but the
        /// rule lists are still reloaded.
        /// </summary>
        public void Load()
        {
            try
            {
                string sql = @"	SELECT
											name,
											shouldEnforceFileSizeMaximum,
											fileMaxSizeBytes,
											shouldBandwidthThrottle,
											bandwidthThrottlePercent,
											bandwidthThrottleStartHour,
											bandwidthThrottleEndHour,
											bandwidthThrottleStartMinute,
											bandwidthThrottleEndMinute,
                                            shouldCpuThrottle,
											cpuThrottlePercent,
											cpuThrottleStartHour,
											cpuThrottleEndHour,
											cpuThrottleStartMinute,
											cpuThrottleEndMinute,
											isDeleted,
											partitionId
										FROM
											solmezaProfile
										WHERE
											guid = @guid";

                DataTable reader;
                {
                    SQLParams sqlParams = new SQLParams();
                    sqlParams.Add("guid", Guid);
                    reader = SQLClientExecute.FillOperation(sql, sqlParams);
                }

                foreach (DataRow row in reader.Rows)
                {
                    Name = Convert.ToString(row["name"]);
                    ShouldEnforceFileSizeMaximum = Convert.ToBoolean(row["shouldEnforceFileSizeMaximum"]);
                    FileMaxSizeBytes = Convert.ToInt64(row["fileMaxSizeBytes"]);
                    ShouldBandwidthThrottle = Convert.ToBoolean(row["shouldBandwidthThrottle"]);

                    // Convert.ToByte throws OverflowException for a stored value below 0 or above
                    // 255, and the byte then widens into the Int16 property. Any such failure
                    // surfaces as LoadProfileError.
                    BandwidthThrottlePercent = Convert.ToByte(row["bandwidthThrottlePercent"]);
                    BandwidthThrottleStartHour = Convert.ToByte(row["bandwidthThrottleStartHour"]);
                    BandwidthThrottleEndHour = Convert.ToByte(row["bandwidthThrottleEndHour"]);
                    BandwidthThrottleStartMinute = Convert.ToByte(row["bandwidthThrottleStartMinute"]);
                    BandwidthThrottleEndMinute = Convert.ToByte(row["bandwidthThrottleEndMinute"]);

                    ShouldCpuThrottle = Convert.ToBoolean(row["shouldCpuThrottle"]);

                    CpuThrottlePercent = Convert.ToByte(row["cpuThrottlePercent"]);
                    CpuThrottleStartHour = Convert.ToByte(row["cpuThrottleStartHour"]);
                    CpuThrottleEndHour = Convert.ToByte(row["cpuThrottleEndHour"]);
                    CpuThrottleStartMinute = Convert.ToByte(row["cpuThrottleStartMinute"]);
                    CpuThrottleEndMinute = Convert.ToByte(row["cpuThrottleEndMinute"]);

                    IsDeleted = Convert.ToBoolean(row["isDeleted"]);
                    PartitionId = Convert.ToString(row["partitionId"]);
                }

                // The flag true selects include rules and false selects exclude rules, matching
                // the ShouldInclude value that SaveWithLocking stamps on each rule.
                IncludeRuleList = ProfileRule.LoadRulesForProfile(Guid, true);
                ExcludeRuleList = ProfileRule.LoadRulesForProfile(Guid, false);
            }
            catch (Exception exc)
            {
                throw new LoadProfileError("Load() Failed", exc);
            }
        }

        /// <summary>
        /// Name and PartitionId must be set first. The write itself runs by handing SaveWithLocking
        /// to ThreadSafeOperation.Run as a delegate.
        /// </summary>
        public void Save()
        {
            Contract.Assert(Name != null);
            Contract.Assert(PartitionId != null);

            ThreadSafeOperation.Run(new ThreadSafeOperation.Operation(SaveWithLocking));
        }

        internal void SaveWithLocking()
        {
            try
            {
                // NewProfile is read before Guid, so a profile with no Guid takes the INSERT
                // branch. The Guid generated while building the parameters becomes its key.
                if (NewProfile)
                {
                    string sql = @"	INSERT INTO solmezaProfile
													(guid, name, shouldEnforceFileSizeMaximum, fileMaxSizeBytes, shouldBandwidthThrottle,
											 bandwidthThrottlePercent, bandwidthThrottleStartHour, bandwidthThrottleEndHour, bandwidthThrottleStartMinute,
                                             shouldCpuThrottle, cpuThrottlePercent, cpuThrottleStartHour, cpuThrottleEndHour, cpuThrottleStartMinute, cpuThrottleEndMinute,
											 bandwidthThrottleEndMinute, isDeleted, partitionId)
										VALUES
											(@guid, @name, @shouldEnforceFileSizeMaximum, @fileMaxSizeBytes, @shouldBandwidthThrottle,
											 @bandwidthThrottlePercent, @bandwidthThrottleStartHour,  @bandwidthThrottleEndHour, @bandwidthThrottleStartMinute,
                                             @shouldCpuThrottle, @cpuThrottlePercent, @cpuThrottleStartHour, @cpuThrottleEndHour, @cpuThrottleStartMinute, @cpuThrottleEndMinute,
											 @bandwidthThrottleEndMinute, @isDeleted, @partitionId)";

                    {
                        SQLParams sqlParams = new SQLParams();
                        sqlParams.Add("guid", Guid);
                        sqlParams.Add("name", Name);
                        sqlParams.Add("shouldEnforceFileSizeMaximum", ShouldEnforceFileSizeMaximum);
                        sqlParams.Add("fileMaxSizeBytes", FileMaxSizeBytes);
                        sqlParams.Add("shouldBandwidthThrottle", ShouldBandwidthThrottle);
                        sqlParams.Add("bandwidthThrottlePercent", BandwidthThrottlePercent);
                        sqlParams.Add("bandwidthThrottleStartHour", BandwidthThrottleStartHour);
                        sqlParams.Add("bandwidthThrottleEndHour", BandwidthThrottleEndHour);
                        sqlParams.Add("bandwidthThrottleStartMinute", BandwidthThrottleStartMinute);
                        sqlParams.Add("bandwidthThrottleEndMinute", BandwidthThrottleEndMinute);
                        sqlParams.Add("shouldCpuThrottle", ShouldCpuThrottle);
                        sqlParams.Add("cpuThrottlePercent", CpuThrottlePercent);
                        sqlParams.Add("cpuThrottleStartHour", CpuThrottleStartHour);
                        sqlParams.Add("cpuThrottleEndHour", CpuThrottleEndHour);
                        sqlParams.Add("cpuThrottleStartMinute", CpuThrottleStartMinute);
                        sqlParams.Add("cpuThrottleEndMinute", CpuThrottleEndMinute);
                        sqlParams.Add("isDeleted", IsDeleted);
                        sqlParams.Add("partitionId", PartitionId);

                        SQLClientExecute.NonQueryOperation(sql, sqlParams);
                    }
                }
                else
                {
                    // An existing profile overwrites every column, including isDeleted and
                    // partitionId, with the in-memory values. An object saved without calling Load
                    // first would write its defaults.
                    string sql = @"	UPDATE
											solmezaProfile
										SET
											name = @name,
											shouldEnforceFileSizeMaximum = @shouldEnforceFileSizeMaximum,
											fileMaxSizeBytes = @fileMaxSizeBytes,
											shouldBandwidthThrottle = @shouldBandwidthThrottle,
											bandwidthThrottlePercent = @bandwidthThrottlePercent,
											bandwidthThrottleStartHour =@bandwidthThrottleStartHour,
											bandwidthThrottleEndHour = @bandwidthThrottleEndHour,
											bandwidthThrottleStartMinute = @bandwidthThrottleStartMinute,
											bandwidthThrottleEndMinute = @bandwidthThrottleEndMinute,
                                            shouldCpuThrottle = @shouldCpuThrottle,
											cpuThrottlePercent = @cpuThrottlePercent,
											cpuThrottleStartHour =@cpuThrottleStartHour,
											cpuThrottleEndHour = @cpuThrottleEndHour,
											cpuThrottleStartMinute = @cpuThrottleStartMinute,
											cpuThrottleEndMinute = @cpuThrottleEndMinute,
											isDeleted = @isDeleted,
											partitionId = @partitionId
										WHERE
											guid = @guid";

                    {
                        SQLParams sqlParams = new SQLParams();
                        sqlParams.Add("guid", Guid);
                        sqlParams.Add("name", Name);
                        sqlParams.Add("shouldEnforceFileSizeMaximum", ShouldEnforceFileSizeMaximum);
                        sqlParams.Add("fileMaxSizeBytes", FileMaxSizeBytes);

                        sqlParams.Add("shouldBandwidthThrottle", ShouldBandwidthThrottle);
                        sqlParams.Add("bandwidthThrottlePercent", BandwidthThrottlePercent);
                        sqlParams.Add("bandwidthThrottleStartHour", BandwidthThrottleStartHour);
                        sqlParams.Add("bandwidthThrottleEndHour", BandwidthThrottleEndHour);
                        sqlParams.Add("bandwidthThrottleStartMinute", BandwidthThrottleStartMinute);
                        sqlParams.Add("bandwidthThrottleEndMinute", BandwidthThrottleEndMinute);

                        sqlParams.Add("shouldCpuThrottle", ShouldCpuThrottle);
                        sqlParams.Add("cpuThrottlePercent", CpuThrottlePercent);
                        sqlParams.Add("cpuThrottleStartHour", CpuThrottleStartHour);
                        sqlParams.Add("cpuThrottleEndHour", CpuThrottleEndHour);
                        sqlParams.Add("cpuThrottleStartMinute", CpuThrottleStartMinute);
                        sqlParams.Add("cpuThrottleEndMinute", CpuThrottleEndMinute);

                        sqlParams.Add("isDeleted", IsDeleted);
                        sqlParams.Add("partitionId", PartitionId);

                        SQLClientExecute.NonQueryOperation(sql, sqlParams);
                    }
                }

                // All rule rows for the profile are dropped and then rewritten from the lists, so
                // the lists are the whole truth: a null list removes every rule of that kind.
                string deleteIncludeAndExcludeRuleSql = "DELETE FROM solmezaRule WHERE @profileGuid = profileGuid";

                {
                    SQLParams sqlParams = new SQLParams();
                    sqlParams.Add("profileGuid", Guid);

                    SQLClientExecute.NonQueryOperation(deleteIncludeAndExcludeRuleSql, sqlParams);
                }

                foreach (ProfileRule rule in IncludeRuleList ?? new List<ProfileRule>())
                {
                    // Each rule is stamped with this profile's Guid and with its list's include or
                    // exclude sense. A rule moved between lists or taken from another profile is
                    // therefore saved under the right owner and kind.
                    rule.ProfileGuid = Guid;
                    rule.ShouldInclude = true;
                    rule.Save();
                }

                foreach (ProfileRule rule in ExcludeRuleList ?? new List<ProfileRule>())
                {
                    rule.ProfileGuid = Guid;
                    rule.ShouldInclude = false;
                    rule.Save();
                }

                // The JSON file is written last, only after every database write has succeeded. A
                // failure at any step is wrapped in SaveProfileError.
                SaveToJSONFile();
            }
            catch (Exception exc)
            {
                throw new SaveProfileError("Save() Failed", exc);
            }
        }

        /// <summary>
        /// Here we serialize the object as a JSON file so the agent can read it.
        /// </summary>
        public void SaveToJSONFile()
        {
            // The file name embeds the Guid in its default hyphenated form, e.g.
            // profile-1b4e28ba-2fa1-11d2-883f-0016d3cca427.json. The file lives in the directory
            // given by SolmezaPathManager.
            string path = Path.Combine(SolmezaPathManager.Instance.GetProfileJSONPath(), string.Format("profile-{0}.json", Guid));

            VSAInteropFactory.AtomicSerializerInstance.SerializeToJson(path, this);
        }

        /// <summary>
        /// The threshold that separates stock profiles (Guids below it) from user profiles.
        /// IsModifiable uses it in code, and GetProfileList passes it to SQL as the nextStockGuid
        /// parameter.
        /// </summary>
        private static Guid s_nextAvailableStockProfileGuid = new Guid("00000000-0000-0000-0000-000000000006");
    }
}
