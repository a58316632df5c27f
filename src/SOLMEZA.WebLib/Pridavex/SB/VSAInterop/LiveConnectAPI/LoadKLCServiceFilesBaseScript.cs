using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
	/// <summary>
	/// A script that first writes the KLC service files from the KServer's VSAHiddenFiles\KLC to the agent:
	/// DLLs for Windows agents, proc files for Mac agents (both, each filtered by OS, when the OS is not known).
	/// </summary>
	public abstract class LoadKLCServiceFilesBaseScript : Script
	{
		private const string c_klcFolder = @"VSAHiddenFiles\KLC\";

		public OperatingSystemType AgentOperatingSystem { get; set; } = OperatingSystemType.Unknown;

		public bool UseRelay { get; set; }

		/// <summary>
		/// The relay service file is written separately from the Services list.
		/// </summary>
		protected void WriteRelay()
		{
			WriteServiceFile("LiveConnectRelayService");
		}

		protected void WriteServices()
		{
			foreach (string service in LiveConnectApplication.Services)
			{
				WriteServiceFile(service);
			}
		}

		private void WriteServiceFile(string name)
		{
			// Unknown OS: both actions are added, each with an OS filter so the agent runs only
			// the one that matches. Known OS: only the matching action is added, with filter 0.
			bool anyOS = AgentOperatingSystem == OperatingSystemType.Unknown;
			if (anyOS || AgentOperatingSystem == OperatingSystemType.Windows)
			{
				AddAction(new WriteDLL(c_klcFolder + name + ".dll", name + ".dll", WriteDLL.SaveFlagType.SkipIfCurrent) { OSTypeNum = anyOS ? (int)OsFilterType.AnyWin32 : 0 });
			}
			if (anyOS || AgentOperatingSystem == OperatingSystemType.MacOSX)
			{
				AddAction(new WriteProcFile(c_klcFolder + @"Mac\" + name, name, WriteProcFile.SaveFlagType.SkipIfCurrent) { OSTypeNum = anyOS ? (int)OsFilterType.MacOSX : 0 });
			}
		}
	}
}
