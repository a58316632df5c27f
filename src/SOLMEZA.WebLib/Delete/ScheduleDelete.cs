using static Pridavex.SB.VSAInterop.Security.FunctionAccess;

namespace SOLMEZA.WebLib.Delete
{
    /// <summary>
    /// Deletes files from the online backup (the Restore page's file browser).
    /// </summary>
    public class ScheduleDelete : ScheduleDeleteBaseHandler
    {
        /// <summary>
        /// Access to this handler is checked against the Online Backup tab and the SOLMEZA_Manage
        /// function.
        /// </summary>
        protected override TabId TabId { get { return TabId.OnlineBackup; } }
        protected override FunctionId FunctionId { get { return FunctionId.SOLMEZA_Manage; } }
    }
}
