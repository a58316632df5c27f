/*
 * Comparison toggle: disabled at zero, then greater than, less than, equal to.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure
{
	public enum GreaterThanLessThanToggle
	{
		Disable = 0,
		GreaterThan = 1,
		LessThan = 2,
		EqualTo = 3
	}
}
