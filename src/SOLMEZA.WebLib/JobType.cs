namespace SOLMEZA.WebLib
{
    public enum JobType
    {
        VaultBackup,            // the backup job's other name (010); one value, and its name is "Backup" (the name queued and stored)
        Backup = VaultBackup,
        Restore,
        OfflineRes,
        Delete,
        Unknown,
        NONE,
        LocalBackup
    }
}
