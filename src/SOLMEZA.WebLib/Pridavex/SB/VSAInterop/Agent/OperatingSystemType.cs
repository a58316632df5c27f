namespace Pridavex.SB.VSAInterop.Agent
{
	/// <summary>
	/// Top level operating system types.
	/// </summary>
	public enum OperatingSystemType
	{
		Unknown = -1,
		/// <summary>
		/// Zero is Windows, so an unset value reads as Windows, not Unknown.
		/// </summary>
		Windows = 0,
		MacOSX = 1,
		Linux = 2
	}
}
