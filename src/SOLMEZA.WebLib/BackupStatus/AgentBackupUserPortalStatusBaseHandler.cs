/*
 * Serves one agent's backup status as JSON for subclasses, each of which names the UI tab and
 * function that guard it. It checks function access for the session, then access to the requested
 * agent. It then passes the logged-in admin's time zone offset to AgentBackupStatus.GetStatus and
 * writes the resulting hashtable out unchanged.
 */
using Newtonsoft.Json;
using System.Collections;
using Valtania.Diagnostics;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Admin;
using static Pridavex.SB.VSAInterop.Security.FunctionAccess;
using Pridavex.SB.VSAInterop.Security;

namespace SOLMEZA.WebLib.BackupStatus
{
    /// <summary>
    /// Provides status about in-process backup operation
    /// </summary>
    public abstract class AgentBackupUserPortalStatusBaseHandler : SessionAwareHandlerBase
    {
        // Every AgentBackupUserPortalStatusBaseHandler specifies the UI tab and function it is associated with
        // For security checks.
        protected abstract TabId TabId { get; }
        protected abstract FunctionId FunctionId { get; }

        public override void ProcessRequest(System.Web.HttpContext context)
        {
            // Function access is checked before the agent guid is even read from the request.
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(VSASession.GetSessionId(), TabId, FunctionId);

            string agentGuid = context.Request["agentGuid"];
            AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid, false);
            int timeZoneOffset = AdminInfo.GetLoggedInAdminInfo().TimeZoneOffset;
            Hashtable response = AgentBackupStatus.GetStatus(agentGuid, timeZoneOffset);

            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(response));
        }
    }
}
