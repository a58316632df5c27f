/*
 * Describes a restore request as a file selection plus snapshot date, backup instance, target
 * folder and overwrite flag. SaveWithLocking is overridden, so the inherited Save still runs under
 * ThreadSafeOperation but writes only restore.json in the restore-set folder of AgentGuid. It
 * touches no database rows or other selection files.
 */
using System;
using SOLMEZA.WebLib.VSAInteropWrapper;
using Newtonsoft.Json;


namespace SOLMEZA.WebLib.Object
{
    public class RestoreFileSelection : FileSelection
    {
        private string m_restoreToFolder;

        [JsonProperty(PropertyName = "snapshotDate")]
        public long SnapshotDate { get; set; }

        [JsonProperty( PropertyName = "backupInstanceNumber" )]
        public long BackupInstanceNumber { get; set; }

        [JsonProperty(PropertyName = "restoreToFolder", NullValueHandling = NullValueHandling.Include)]
        public string RestoreToFolder
        {
            get { return m_restoreToFolder; }
            // An empty string is stored as null. With NullValueHandling.Include the key is still
            // written, as restoreToFolder: null.
            set { m_restoreToFolder = string.IsNullOrEmpty( value ) ? null : value; }
        }

        [JsonProperty(PropertyName = "shouldOverwrite")]
        public bool ShouldOverwrite { get; set; }

        public RestoreFileSelection()
        {
        }

        internal override void SaveWithLocking()
        {
            string filename = System.IO.Path.Combine(
                SolmezaPathManager.Instance.GetRestoreSetJSONPath( AgentGuid ),
                "restore.json" );

            VSAInteropFactory.AtomicSerializerInstance.SerializeToJson(filename, this );
        }
    }
}
