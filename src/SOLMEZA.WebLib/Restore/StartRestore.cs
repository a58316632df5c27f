using Pridavex.SB.VSAInterop.Security;

namespace SOLMEZA.WebLib.Restore
{
    /// <summary>
    /// Starts a restore from the online backup (the Restore page).
    /// </summary>
    public class StartRestore : StartRestoreBaseHandler
    {
        /// <summary>
        /// Restore page variant. It checks the Online Backup tab with the Restore function before
        /// the base handler continues.
        /// </summary>
        protected override FunctionAccess.TabId TabId { get { return FunctionAccess.TabId.OnlineBackup; } }
        protected override FunctionAccess.FunctionId FunctionId { get { return FunctionAccess.FunctionId.SOLMEZA_Restore; } }
    }
}
