/*
 * Carries the icon, name and count text for one status entry.
 */
namespace SOLMEZA.WebLib.BackupStatus
{
	public class StatusPieDetail
	{
		public string Icon { get; set; }
		public string Name { get; set; }
		public string Count { get; set; }
	}
}
