using Valtania.DB.SQL;
using Valtania.Diagnostics;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.Synchronization;
using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;
using SOLMEZA.WebLib.VSAInteropWrapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace SOLMEZA.WebLib.Object
{
    /// <summary>
    /// One include/exclude rule set per agent. It is stored in solmezaFileSelection and
    /// solmezaFileSelectionRule and mirrored to a fileSelection-{guid}.json file.
    /// </summary>
    public class FileSelection : IFactoryObject
    {
        #region Properties

        private Guid m_fileSelectionGuid = Guid.Empty;

        [JsonProperty(PropertyName = "guid")]
        public Guid Guid
        {
            // Reading Guid while it is empty mints a new one and flags the object as new, so the
            // first read fixes its identity. Load, Save and serialization all read it.
            get
            {
                if( m_fileSelectionGuid == Guid.Empty )
                {
                    m_fileSelectionGuid = Guid.NewGuid();
                    NewFileSelection = true;
                }

                return m_fileSelectionGuid;
            }
            set
            {
                m_fileSelectionGuid = value;
            }
        }

        internal bool m_newFileSelection = false;
        [JsonIgnore]
        protected bool NewFileSelection
        {
            // A selection whose Guid has never been read or set still counts as new.
            get { return m_newFileSelection || m_fileSelectionGuid == Guid.Empty; }
            set { m_newFileSelection = value; }
        }

        [JsonProperty(PropertyName = "agentGuid")]
        public string AgentGuid { get; set; }

        [JsonIgnore]
        public bool IsDeleted { get; set; } = false;
        #endregion

        #region Constructors / Methods / File I/O

        [JsonProperty(PropertyName = "includeRuleList")]
        public List<FileSelectionRule> IncludeRuleList { get; internal set; }

        [JsonProperty(PropertyName = "excludeRuleList")]
        public List<FileSelectionRule> ExcludeRuleList { get; internal set; }

        /// <summary>
        /// Loads the FileSelection object from the DB given a valid AgentGuid.
        /// NOTE: In the Load() command, we ignore the Guid value of the FileSelection. This is to
        ///       keep guarantee synchronization between the DB and the JSON file object.
        /// </summary>
        public void Load()
        {
            // Precondition: AgentGuid must be non-empty.
            if( string.IsNullOrEmpty( AgentGuid ) )
            {
                throw new LoadFileSelectionError( "This method is for existing FileSelection, not new FileSelection. Must specify a non-empty AgentGuid" );
            }
            
            string q = @"	SELECT
											guid,
											isDeleted
											FROM
												solmezaFileSelection
											WHERE
												agentGuid = @agentGuid AND isDeleted = 0";

            DataTable dt = SQLClientExecute.FillOperation( q,
                                                           new SQLParams()
                                                           .Add( "agentGuid", AgentGuid ) );

            // If several non-deleted rows match, the last one read wins. If none match, Guid keeps
            // its prior value; if that was unset, the reads below mint one, both lists come back
            // empty, and the next Save inserts.
            foreach( DataRow row in dt.Rows )
            {
                Guid = (Guid) row["guid"];
                IsDeleted = Convert.ToBoolean( row["isDeleted"] );
            }

            IncludeRuleList = FileSelectionRule.LoadRulesForFileSelection( Guid, true );
            ExcludeRuleList = FileSelectionRule.LoadRulesForFileSelection( Guid, false );

        }

        public void Save()
        {
            ThreadSafeOperation.Run( SaveWithLocking );
        }

        internal virtual void SaveWithLocking()
        {
            // Both rule lists must be non-null here. An empty include list turns the save into a
            // deletion.
            bool isEmpty = IncludeRuleList.Count == 0;
            string q;
            // If its a new FileSelection .. mark any previous FileSelections as deleted
            // Otherwise just update .. since the GUID will not change .. we dont have to mess with other jsonfiles
            if( NewFileSelection || isEmpty)
            {
                // Old rows are flagged before the insert below; in the other order the new row
                // would be flagged with them. An empty selection also takes this branch.
                q =         @"	UPDATE
														solmezaFileSelection
													SET
														isDeleted = 1
													WHERE
														agentGuid = @agentGuid";

                SQLClientExecute.NonQueryOperation( q,
                                                    new SQLParams()
                                                    .Add( "agentGuid", AgentGuid ) );
                q = @"	INSERT INTO solmezaFileSelection
														(guid,  agentGuid,  isDeleted)
													VALUES
														(@guid, @agentGuid, @isDeleted)";

                // isEmpty forces isDeleted, so the garbage collection at the end of this call
                // drops this row, its rules and its JSON file.
                SQLClientExecute.NonQueryOperation( q,
                                                    new SQLParams()
                                                    .Add( "guid", Guid )
                                                    .Add( "agentGuid", AgentGuid )
                                                    .Add( "isDeleted", IsDeleted || isEmpty ) );
                // Later saves of this object take the UPDATE branch and keep the same row.
                NewFileSelection = false;
            }
            else
            {
                q = @"	UPDATE
														solmezaFileSelection
													SET
														agentGuid = @agentGuid,
														isDeleted = @isDeleted
													WHERE
														guid = @guid";

                SQLClientExecute.NonQueryOperation( q,
                                                    new SQLParams()
                                                    .Add( "guid", Guid )
                                                    .Add( "agentGuid", AgentGuid )
                                                    .Add( "isDeleted", IsDeleted ) );
            }

           

            // Rules are replaced wholesale: all stored rules go, then each list entry is written
            // back. Rules that already have a RuleGuid keep it through the UPDATE-else-INSERT in
            // FileSelectionRule.Save.
            q = "DELETE FROM solmezaFileSelectionRule WHERE @fileSelectionGuid = fileSelectionGuid";

            SQLClientExecute.NonQueryOperation( q, new SQLParams().Add("fileSelectionGuid", Guid) );


            // Must save all the rules for this FileSelection
            foreach(var rule in IncludeRuleList)
            {
                // The owner and the include flag come from the list a rule sits in, not from the
                // rule's own values.
                rule.FileSelectionGuid = Guid;
                rule.ShouldInclude = true;
                rule.Save();
            }

            foreach( var rule in ExcludeRuleList )
            {
                rule.FileSelectionGuid = Guid;
                rule.ShouldInclude = false;
                rule.Save();
            }

            //
            // After object is saved, serialize it to the JSON file
            //

            SaveToJSONFile();

            //
            // 'Garbage Collection'
            //
            // After everything is saved, check for FileSelection ROWS for that agent.
            // If there are any FileSelections that the isDeleted flag is set to true, remove them from the database.
            DeleteFileSelectionJsonFiles();
            DeleteFileSelectionRows();
        }

        /// <summary>
        /// This method unconditionally serializes the FileSelection
        /// object and saves it to the JSON folder, using the Guid property
        /// to create a unique filename.
        /// </summary>
        public virtual void SaveToJSONFile()
        {
            // This file name must stay in step with the pattern in DeleteFileSelectionJsonFiles,
            // or deleted selections leave their files behind.
            string guid = $"{Guid}";
            string filename = Path.Combine( SolmezaPathManager.Instance.GetProfileJSONPath(), $"fileSelection-{guid}.json" );

            VSAInteropFactory.AtomicSerializerInstance.SerializeToJson( filename, this );
        }

        /// <summary>
        /// This removes all FileSelection JSON files by querying the database for the GUIDs and removing
        /// all files that match that GUID.
        /// 
        /// This function should only be called before we remove the DB rows.
        /// </summary>
        public static void DeleteFileSelectionJsonFiles()
        {
            // These are FileSelections that have been marked as deleted in the DB, but the JSON files
            // are still left floating around.

            string q = @"
				SELECT 
					guid FROM solmezaFileSelection 
				WHERE
					isDeleted = 1";


            // Runs across all agents, not just this one. After DeleteFileSelectionRows runs,
            // nothing points at these files any more, so this lookup has to come first.
            SQLClientExecute.ReaderOperation( q, row =>
            {
                // The column holds a Guid (Load casts it), so this yields the same hyphenated form
                // that SaveToJSONFile uses.
                string guid = Convert.ToString( row["guid"] );
                if( !string.IsNullOrEmpty( guid ) )
                {
                    string filename = Path.Combine( SolmezaPathManager.Instance.GetProfileJSONPath(), $"fileSelection-{guid}.json" );

                    // File.Delete raises no error for a missing file. Other failures are
                    // swallowed, and since the row is deleted next, that file is never looked up
                    // again.
                    try { File.Delete( filename ); }
                    catch( Exception ) { } // Cant do much.
                }
            } );
        }

        /// <summary>
        /// This function is designed to run after a call to 'DeleteFileSelectionJsonFiles' call.
        /// 
        /// This function removes all of the `solmezaFileSelection` and `solmezaFileSelectionRule` rows in the table
        /// that has the 'isDeleted' flag set to true.
        /// </summary>
        public static void DeleteFileSelectionRows()
        {
            // Rules are deleted first because the subquery finds them through the deleted
            // selection rows, which must still exist. Neither statement filters by agent.
            string q = @"
				DELETE FROM 
					solmezaFileSelectionRule 
				WHERE 
					fileSelectionGuid IN ( SELECT Guid FROM solmezaFileSelection WHERE isDeleted = 1 );
				DELETE FROM 
					solmezaFileSelection
				WHERE 
					isDeleted = 1
				";

            SQLClientExecute.NonQueryOperation( q );
        }


        /// <summary>
        /// a no-op function for now, requires some database constraints to be setup before this is fully supported.
        /// </summary>
        public void Delete()
        {
        }
        #endregion
    }
}
