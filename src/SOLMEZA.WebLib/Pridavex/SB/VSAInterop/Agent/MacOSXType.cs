namespace Pridavex.SB.VSAInterop.Agent
{
	/// <summary>
	/// Represents the server versus workstation flavor of OSX
	/// </summary>
	public enum MacOSXType
	{
		/// <summary>
		/// Zero is Unknown, so an unset value reads as Unknown.
		/// </summary>
		Unknown = 0,
		Workstation = 1,
		Server = 2
	}
}
