using System;
using Valtania.DB.SQL;

namespace Pridavex.SB.VSAInterop.Log
{
	/// <summary>
	/// The VSA agent log (one row per entry, shown in the agent's "Agent Log").
	/// </summary>
	public class AgentLog
	{
		/// <summary>
		/// Longest description stored. Longer entries are cut to their first 1000 characters rather
		/// than rejected.
		/// </summary>
		private const int c_maxEntryLength = 1000;

		public void AddEntry(string agentGuid, string entry)
		{
			if (entry.Length > c_maxEntryLength)
			{
				entry = entry.Substring(0, c_maxEntryLength);
			}
			// eventTime is the web server's local time, not UTC.
			SQLClientExecute.NonQueryOperation(
				"INSERT INTO agentLog (agentGuid, eventTime, description) VALUES (@agentGuid, @eventTime, @entry)",
				new SQLParams { { "agentGuid", agentGuid }, { "eventTime", DateTime.Now }, { "entry", entry } });
		}
	}
}
