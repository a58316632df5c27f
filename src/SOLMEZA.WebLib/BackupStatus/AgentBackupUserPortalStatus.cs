using static Pridavex.SB.VSAInterop.Security.FunctionAccess;

namespace SOLMEZA.WebLib.BackupStatus
{
    /// <summary>
    /// The backup status of one agent, for the SOLMEZA's User Portal Page
    /// </summary>
    public class AgentBackupUserPortalStatus : AgentBackupUserPortalStatusBaseHandler
    {
        /// <summary>
        /// The base handler checks access against this tab and function before returning status.
        /// </summary>
        protected override TabId TabId { get { return TabId.OnlineBackup; } }
        protected override FunctionId FunctionId { get { return FunctionId.SOLMEZA_Status; } }
    }
}
