/*
 * Plugs the Restore page into MachineListHandler: the base class gets the OnlineBackup tab, the
 * SOLMEZA_Restore function, and a new RestoreMachineList on each read of Listing.
 */
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Security;

namespace SOLMEZA.WebLib.Restore
{
    /// <summary>
    /// The Restore page's machine list.
    /// </summary>
    public class GetRestoreMachines : MachineListHandler
    {
        protected override FunctionAccess.TabId TabId { get { return FunctionAccess.TabId.OnlineBackup; } }
        protected override FunctionAccess.FunctionId FunctionId { get { return FunctionAccess.FunctionId.SOLMEZA_Restore; } }
        protected override MachineListing Listing { get { return new RestoreMachineList(); } }
    }
}
