namespace SOLMEZA.WebLib
{
    public enum JobType
    {
        VaultBackup,            // the backup job's other name (the job queue's); one value, and its name is "Backup" (the name queued and stored)
        /// <summary>
        /// Backup has the same value as VaultBackup and adds no new one, so Restore is 1 and
        /// LocalBackup 6.
        /// </summary>
        Backup = VaultBackup,
        Restore,
        OfflineRes,
        Delete,
        Unknown,
        NONE,
        LocalBackup
    }
}
