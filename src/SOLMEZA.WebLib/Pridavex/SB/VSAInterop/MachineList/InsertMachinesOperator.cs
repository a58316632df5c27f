/*
 * Adds only the machine rows that are missing from the target table, because the update step is
 * switched off.
 */
namespace Pridavex.SB.VSAInterop.MachineList
{
	public class InsertMachinesOperator : InsertOrUpdateMachinesOperator
	{
		public InsertMachinesOperator(bool shouldSelectAll, string exceptionList)
			: base(shouldSelectAll, exceptionList)
		{ }


		protected override bool ShouldUpdate { get { return false; } }

	}
}
