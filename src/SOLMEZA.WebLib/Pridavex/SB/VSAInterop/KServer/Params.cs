/*
 * Each property passes only its default to Get. Get uses CallerMemberName to take the property's
 * own name as the appSettings key, so renaming a property changes the setting it reads. Get runs
 * again on every property access, and this class caches no value. The default's type decides how
 * the setting text is converted: enum by name, otherwise through Convert with the invariant
 * culture.
 */
using System;
using System.Configuration;
using System.Runtime.CompilerServices;
using Pridavex.SB.VSAInterop.Log;

namespace Pridavex.SB.VSAInterop.KServer
{
	/// <summary>
	/// VSA site parameters. Each one is read from the setting of the same name, else its default.
	/// </summary>
	public static class Params
	{
		public static uint P2PAgentProcedureTimeout { get { return Get(120000u); } }
		public static uint P2PAgentProcedureCompletePollingInterval { get { return Get(1000u); } }
		public static uint P2PAgentProcedureCompletePollingTimeout { get { return Get(120000u); } }
		public static uint P2PPluginReadyPollingInterval { get { return Get(500u); } }
		public static uint P2PPluginPollingMaxAttempts { get { return Get(60u); } }
		public static uint P2PPluginRefreshIntervalLong { get { return Get(5000u); } }
		public static uint P2PPluginRefreshIntervalShort { get { return Get(1000u); } }
		public static uint P2PDefaultSessionKeyLength { get { return Get(32u); } }
		public static uint RemoteControlPort { get { return Get(5500u); } }
		public static uint VncPort { get { return Get(5900u); } }
		public static uint P2PDesktopThumbnailImageWidth { get { return Get(160u); } }
		public static uint P2PDesktopThumbnailImageHeight { get { return Get(120u); } }
		public static uint P2PDefaultPort { get { return Get(5721u); } }
		public static uint P2PDefaultPortAttemptRange { get { return Get(10u); } }
		public static uint MaxRelayWaitDurationSeconds { get { return Get(60u); } }
		public static uint StatsMaxScriptComplete { get { return Get(0u); } }
		public static uint StatsMaxRelayLoaded { get { return Get(0u); } }
		public static uint StatsMaxRlyConn { get { return Get(0u); } }
		public static uint StatsMaxUdtConn { get { return Get(0u); } }
		public static uint StatsMaxStun { get { return Get(0u); } }
		public static bool MacSupportEnabled { get { return Get(true); } }
		public static bool P2PUseRelay { get { return Get(true); } }
		public static bool ClassesRootEnabled { get { return Get(false); } }
		public static string StunServerOverrideIP { get { return Get(""); } }
		public static string PrimaryStunServerAddress { get { return Get(""); } }
		/// <summary>Minutes the agent-in-scope answer is cached in the session</summary>
		public static int AgentIsInAdminScopeTimeout { get { return Get(5); } }
		/// <summary>
		/// Parsed as an enum name, ignoring case; an absent or empty setting gives
		/// DynamicDebugLogType.None.
		/// </summary>
		public static DynamicDebugLogType LogKPLSAccessInSOLMEZA { get { return Get(DynamicDebugLogType.None); } }

		/// <summary>
		/// CallerMemberName fills name with the calling property's name. For example, VncPort reads
		/// appSettings["VncPort"] and returns 5900 when that setting is missing.
		/// </summary>
		private static T Get<T>(T defaultValue, [CallerMemberName] string name = null)
		{
			string setting = ConfigurationManager.AppSettings[name];
			// A missing key and an empty value both fall back to the default, so a setting cannot
			// override a default with an empty string.
			if (string.IsNullOrEmpty(setting))
			{
				return defaultValue;
			}
			if (typeof(T).IsEnum)
			{
				// Parsing ignores case, so "trace" and "Trace" both give
				// DynamicDebugLogType.Trace; an unknown name throws ArgumentException when the
				// property is read.
				return (T)Enum.Parse(typeof(T), setting, true);
			}
			// The invariant culture makes parsing independent of the server's locale. For bool,
			// "True" or "false" parse but "1" throws FormatException, and "-1" for a uint property
			// throws OverflowException.
			return (T)Convert.ChangeType(setting, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
