/*
 * Two continuation modes: without waiting at zero, when finished at one.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure
{
	public enum Continue
	{
		WithoutWaiting = 0,
		WhenFinished = 1
	}
}
