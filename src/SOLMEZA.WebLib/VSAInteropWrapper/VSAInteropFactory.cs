/*
 * Holds one process-wide adapter per interop interface in static properties, all assigned in the
 * static constructor before any property can be read. Setters are internal, so code in this
 * assembly can replace an adapter, and a replacement affects every caller because the properties
 * are shared.
 */
using SOLMEZA.WebLib.BackupStatus;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Synchronization;

namespace SOLMEZA.WebLib.VSAInteropWrapper
{
	public sealed class VSAInteropFactory
	{
		public static IAtomicSerializer AtomicSerializerInstance { get; internal set; }
		public static IAgentName AgentNameInstance { get; internal set; }
		public static IAgentIcon AgentIconInstance { get; internal set; }
		public static IFilteredTableGenerator FilteredTableGeneratorInstance { get; internal set; }
		public static IPagerOptions PagerOptionsInstance { get; internal set; }
		public static IAgentPath AgentPathInstance { get; internal set; }

		/// <summary>
		/// The runtime runs this once, on first use of the type.
		/// </summary>
		static VSAInteropFactory()
		{
			instance = new VSAInteropFactory();

			AtomicSerializerInstance = new AtomicSerializerAdapter();
			AgentNameInstance = new AgentNameAdapter();
			FilteredTableGeneratorInstance = new FilteredTableGeneratorAdapter();
			PagerOptionsInstance = new PagerOptionsAdapter();
			AgentPathInstance = new AgentPathAdapter();
			AgentIconInstance = new AgentIconAdapter();
		}

		private static VSAInteropFactory instance;
	}
}
