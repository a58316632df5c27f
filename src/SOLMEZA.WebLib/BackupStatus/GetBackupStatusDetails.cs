namespace SOLMEZA.WebLib.BackupStatus
{
	using Pridavex.SB.VSAInterop.MachineList;
	using Pridavex.SB.VSAInterop.Security;

	/// <summary>
	/// The backup status of each agent (BackupStatusDetails) for the requested time filter
	/// </summary>
	public class GetBackupStatusDetails : MachineListHandler
	{
		protected override FunctionAccess.TabId TabId
		{
			get { return FunctionAccess.TabId.Monitor; }
		}

		protected override FunctionAccess.FunctionId FunctionId
		{
			get { return FunctionAccess.FunctionId.Monitor_Dashboard; }
		}

		protected override MachineListing Listing
		{
			// A new listing is built on each access, reading the time filter from the current
			// request.
			get { return new BackupStatusDetails(SolmezaAdminSettings.GetTimeFilterFromRequest()); }
		}
	}
}
