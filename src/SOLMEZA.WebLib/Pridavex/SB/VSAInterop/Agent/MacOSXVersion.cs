namespace Pridavex.SB.VSAInterop.Agent
{
	/// <summary>
	/// Takes on a value for each possible version of OSX
	/// </summary>
	public enum MacOSXVersion
	{
		/// <summary>
		/// NotMacOSX is -1 so that the default zero stays Unknown.
		/// </summary>
		NotMacOSX = -1,
		Unknown = 0,
		Kodiak = 1,
		Cheetah = 2,
		Puma = 3,
		Jaguar = 4,
		Panther = 5,
		Tiger = 6,
		Leopard = 7,
		SnowLeopard = 8
	}
}
