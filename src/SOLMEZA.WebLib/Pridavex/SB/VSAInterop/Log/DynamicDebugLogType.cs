/*
 * Debug log targets: none, trace, event log, temp data, zero to three.
 */
namespace Pridavex.SB.VSAInterop.Log
{
	public enum DynamicDebugLogType
	{
		None = 0,
		Trace = 1,
		EventLog = 2,
		TempData = 3
	}
}
