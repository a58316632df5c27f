/*
 * Operating system filter choices, numbered implicitly from Any at zero upward.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure
{
	public enum OsFilterType
	{
		Any,
		AnyWin32,
		AnyPreWin32,
		Win2000,
		WinNT4,
		WinMe,
		Win98,
		Win95,
		WinXP,
		Win2003,
		MacOSX,
		Workstations,
		Servers
	}
}
