namespace Pridavex.SB.VSAInterop.KServer
{
	/// <summary>
	/// Contains a constant value of the encryption key used in encryption functions to avoid
	/// hard-coded values.
	/// </summary>
	public static class KServerGuid
	{
		/// <summary>
		/// Encryption key used in encryption routines.
		/// </summary>
		public const string Value = "123456789";
	}
}
