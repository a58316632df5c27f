/*
 * Thin adapters that each implement one interop interface by forwarding straight to a Pridavex
 * VSAInterop static member or per-agent object, with no logic of their own. VSAInteropFactory
 * hands these out, so callers depend on the interfaces rather than on the interop types.
 */
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Synchronization;

namespace SOLMEZA.WebLib.VSAInteropWrapper
{
	public class AtomicSerializerAdapter : IAtomicSerializer
	{
		public void SerializeToJson(string filePath, object objectToSerialize)
		{
			AtomicSerializer.SerializeToJson(filePath, objectToSerialize);
		}
	}

	public class AgentNameAdapter : IAgentName
	{
		public string GetDisplayName(string agentGuid)
		{
			// A new AgentName is built on every call; nothing is cached.
			var displayName = new Pridavex.SB.VSAInterop.Agent.AgentName(agentGuid).DisplayNameWithDefault;
			return displayName;
		}
	}

	public class AgentPathAdapter : IAgentPath
	{
		public string GetUserProfilePath(string agentGuid)
		{
			// Likewise builds a fresh AgentPath per call.
			var agentPath = new Pridavex.SB.VSAInterop.Agent.AgentPath(agentGuid);
			var userProfilePath = agentPath.UserProfilePath;
			return userProfilePath;
		}
	}

	public class AgentIconAdapter : IAgentIcon
	{
		public string BuildIcon(string agentGuid)
		{
			return Pridavex.SB.VSAInterop.Agent.AgentStatusIcon.BuildIcon(agentGuid);
		}
	}

	public class FilteredTableGeneratorAdapter : IFilteredTableGenerator
	{
		public void GenerateFilteredTable(PagerOptions pagerOptions, string tableName)
		{
			// Generate and drop are used as a pair; StatusPieDetails drops each table it generates
			// inside a finally block.
			FilteredTableGenerator.GenerateFilteredTable(pagerOptions, tableName);
		}

		public void DropTable(string tableName)
		{
			FilteredTableGenerator.DropTable(tableName);
		}
	}

	public class PagerOptionsAdapter : IPagerOptions
	{
		public PagerOptions GetDefaultPagerOptions()
		{
			return PagerOptions.DefaultPagerOptions;
		}
	}
}
