using System;
using System.Configuration;

namespace Pridavex.SB.VSAInterop.KServer
{
	/// <summary>
	/// The version of the VSA this module runs on, from the "VSAVersion" setting (e.g. "6.0.1.90").
	/// </summary>
	public static class VSAVersion
	{
		public static Version GetVSAVersion()
		{
			string setting = ConfigurationManager.AppSettings["VSAVersion"];
			// A setting that Version cannot parse throws here.
			return new Version(string.IsNullOrEmpty(setting) ? "6.0.0.0" : setting);
		}

		/// <summary>
		/// The version as MMmmbbrr: 5.9 = 5090000, 6.0.1.90 = 6000190
		/// </summary>
		public static int GetVSAVersionAsInt()
		{
			Version v = GetVSAVersion();
			// Build and Revision are -1 when the version has fewer parts, so they are clamped to
			// 0: "5.9" gives 5090000. Minor, Build and Revision must stay below 100, or they spill
			// into the next field.
			return v.Major * 1000000 + v.Minor * 10000 + Math.Max(v.Build, 0) * 100 + Math.Max(v.Revision, 0);
		}

		/// <summary>
		/// The help pages are versioned per major.minor release: 6.0.1.90 = 6000000
		/// </summary>
		public static int GetVSAHelpVersionAsInt()
		{
			Version v = GetVSAVersion();
			return v.Major * 1000000 + v.Minor * 10000;
		}
	}
}
