/*
 * Supplies the view-storage machine list to the shared machine list handler, gated on the System
 * Tools tab and the view-storage function right.
 */
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Security;
using SOLMEZA.WebLib.ViewStorage;

namespace SOLMEZA.WebLib.AjaxHandlers.ViewStorage {
	public class GetAgents: MachineListHandler {
		protected override FunctionAccess.TabId TabId {
			get {
				return FunctionAccess.TabId.SystemTools;
			}
		}

		protected override FunctionAccess.FunctionId FunctionId {
			get {
				return FunctionAccess.FunctionId.SettingsManageSOLMEZA_VIEW_STORAGE;
			}
		}

		protected override MachineListing Listing {
			get {
				// A fresh listing is built on every read.
				return new ViewStorageList();
			}
		}
	}
}
