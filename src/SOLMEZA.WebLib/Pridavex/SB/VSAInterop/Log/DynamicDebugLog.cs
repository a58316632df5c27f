using System;
using System.Diagnostics;
using Pridavex.SB.VSAInterop.DBData;

namespace Pridavex.SB.VSAInterop.Log
{
	/// <summary>
	/// Debug logging whose destination is chosen at run time by a site parameter.
	/// </summary>
	public static class DynamicDebugLog
	{
		/// <summary>
		/// A logType other than the three cases below writes nothing.
		/// </summary>
		public static void Log(DynamicDebugLogType logType, string message, string key)
		{
			switch (logType)
			{
				case DynamicDebugLogType.Trace:
					Trace.WriteLine(message, key);
					break;
				case DynamicDebugLogType.EventLog:
					EventLog.WriteEntry(key, message, EventLogEntryType.Information);
					break;
				case DynamicDebugLogType.TempData:
					// TempData entries are kept for seven days under the given key.
					TempData.InsertTempData(key, message, TimeSpan.FromDays(7));
					break;
			}
		}
	}
}
