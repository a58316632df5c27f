namespace Pridavex.SB.VSAInterop.MachineList
{
	/// <summary>
	/// Only updates rows, doesn't even insert.
	/// </summary>
	public class UpdateMachinesOperator : InsertOrUpdateMachinesOperator
	{
		public UpdateMachinesOperator(bool shouldSelectAll, string exceptionList)
			: base(shouldSelectAll, exceptionList)
		{ }


		/// <summary>
		/// With insert turned off, only the UPDATE statement is built and run.
		/// </summary>
		protected override bool ShouldInsert { get { return false; } }
	}
}
