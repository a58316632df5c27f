namespace Pridavex.SB.VSAInterop.Agent
{
	/// <summary>
	///		The agent's current activity status.
	/// </summary>
	public enum AgentUsageStatus
	{
		/// <summary>
		/// Zero is Offline, so a default-initialized value reads as Offline.
		/// </summary>
		Offline = 0,
		Online = 1,
		Idle = 2
	}
}
