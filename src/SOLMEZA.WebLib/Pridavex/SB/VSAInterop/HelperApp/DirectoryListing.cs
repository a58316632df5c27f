using System.Collections.Generic;
using System.Xml.Serialization;

namespace Pridavex.SB.VSAInterop.HelperApp
{
	/// <summary>
	/// Represents a file in a directory listing.
	/// </summary>
	public struct DirectoryListing
	{
		public string FileName;
		public bool IsADirectory;
		public long? FileSize;
		/// <summary>
		/// Entries nest recursively; a struct can hold this because List is a reference type.
		/// </summary>
		public List<DirectoryListing> SubFilesAndFolders;
	}
}
