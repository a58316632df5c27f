namespace Pridavex.SB.VSAInterop.Agent
{
	/// <summary>
	/// Defines the specific variety of Windows operating system.
	/// </summary>
	public enum WindowsVersion
	{
		/// <summary>
		/// Negative values are sentinels, and real versions count up from 0. IsWindows9x depends on
		/// this order.
		/// </summary>
		NotWindows = -2,
		Unknown = -1,
		Windows95 = 0,
		Windows98 = 1,
		WindowsNT4 = 2,
		Windows2000 = 3,
		WindowsXP = 4,
		Windows2003 = 5,
		WindowsVista = 6,
		Windows2008 = 7,
		Windows7 = 8,
		Windows2008R2 = 9
	}
}
