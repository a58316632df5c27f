using Pridavex.SB.VSAInterop.Scheduler;

namespace SOLMEZA.WebLib.Scripts
{
    /// <summary>
    /// Each endpoint is the shared plugin prefix plus a task name and pairs with a row description
    /// for the same action. ScheduleBackup repeats the manual backup pair as literals, so keep them
    /// in step.
    /// </summary>
    [CoverageExcludeAttribute]
    public class EndpointIds
    {
        /// <summary>Designates a Recurring Backup Endpoint</summary>
        public const string RecurringOnlineBackupEndpoint = @"OnlineBackupConduit.OnlineBackupPlugin." + @"RecurringOnlineBackupTask";

        /// <summary>Designates a Manual Backup Endpoint</summary>
        public const string ManualOnlineBackupEndpoint = @"OnlineBackupConduit.OnlineBackupPlugin." + @"ManualOnlineBackupTask";

        /// <summary>Designates a Recurring Backup Scheduled Event</summary>
        public const string RecurringBackupRowDesc = "Recurring Online Backup";

        /// <summary>Designates a Manual Backup Scheduled Event</summary>
        public const string ManualBackupRowDesc = "Manual Online Backup";

        /// <summary>Designates a Restore Endpoint</summary>
        public const string ManualOnlineBackupRestoreEndpoint = @"OnlineBackupConduit.OnlineBackupPlugin." + @"ManualOnlineBackupRestoreTask";

        /// <summary>Designates a Restore Scheduled Event</summary>
        public const string ManualRestoreRowDesc = "Restore from Online Backup";

        /// <summary>Designates a Delete Endpoint</summary>
        public const string ManualOnlineBackupDeleteEndpoint = @"OnlineBackupConduit.OnlineBackupPlugin." + @"ManualOnlineBackupDeleteTask";

        /// <summary>Designates a Delete Scheduled Event</summary>
        public const string ManualDeleteRowDesc = "Delete from Online Backup";
    }
}
