/*
 * Marks an agent procedure step as the audit-collection step. It only reports its action type, so
 * it uses the base parameters, formatting and database insert.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action {
using Pridavex.Utility;

using System;


	public class CollectAuditInfo : ScriptAction {
		public override Pridavex.SB.VSAInterop.AgentProcedure.ScriptAction.ActionTypeEnum ActionType {
			get {
				return Pridavex.SB.VSAInterop.AgentProcedure.ScriptAction.ActionTypeEnum.CollectAuditInfo;
			}
		}
	}
} // -- end namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
// -- end file Interop.VSA/AgentProcedure/Action/CollectAuditInfo.cs
