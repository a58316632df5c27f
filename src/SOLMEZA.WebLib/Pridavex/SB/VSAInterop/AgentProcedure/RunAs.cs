/*
 * Execution identity choice: User at zero, System at one.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure
{
	public enum RunAs
	{
		User = 0,
		System = 1
	}
}
