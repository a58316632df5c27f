using Pridavex.SB.VSAInterop.Security;

namespace SOLMEZA.WebLib.Schedule
{
    /// <summary>
    /// "Backup now" for one agent, from the User Portal page.
    /// </summary>
    public class BackupUserPortalNow : BackupUserPortalNowBaseHandler
    {
        /// <summary>
        /// User Portal variant. It checks the Online Backup tab with the Schedule function.
        /// </summary>
        protected override FunctionAccess.TabId TabId { get { return FunctionAccess.TabId.OnlineBackup; } }
        protected override FunctionAccess.FunctionId FunctionId { get { return FunctionAccess.FunctionId.SOLMEZA_Schedule; } }
    }
}
