/*
 * Three-state filter toggle: disabled, matches, or does not match.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure
{
	public enum ThreeWayFilterToggle
	{
		Disabled = 0,
		Matches = 1,
		NotMatches = 2
	}
}
