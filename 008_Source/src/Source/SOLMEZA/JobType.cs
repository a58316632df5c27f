namespace SOLMEZA.WebLib
{
    public enum JobType
    {
        Backup,
        Restore,
        OfflineRes,
        Delete,
        Unknown
    }
}
