using System.IO;
using Newtonsoft.Json;

namespace Pridavex.SB.VSAInterop.Synchronization
{
	/// <summary>
	/// Writes a JSON file so that its readers (the agents) see the old or the new file, never a half-written one.
	/// </summary>
	public static class AtomicSerializer
	{
		public static void SerializeToJson(string filePath, object obj)
		{
			// The temp file sits beside the target. A .tmp left by an earlier failed run is
			// overwritten.
			string tempPath = filePath + ".tmp";
			File.WriteAllText(tempPath, JsonConvert.SerializeObject(obj));
			// File.Replace needs an existing target, and File.Move fails if one exists; hence the
			// two branches.
			if (File.Exists(filePath))
			{
				File.Replace(tempPath, filePath, null);
			}
			else
			{
				File.Move(tempPath, filePath);
			}
		}
	}
}
