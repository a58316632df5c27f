/*
 * Holds a single constant, DefaultId, fixed at 4, and no other members.
 */
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.Security
{
	public class MachineRole
	{
		public const int DefaultId = 4;
	}
}
