/*
 * Returns an agent's online backup history as JSON after the access check, first writing a config
 * log entry that names the admin who viewed it.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.SessionState;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.Utility.Globalization;
using Pridavex.SB.VSAInterop.Admin;
using Newtonsoft.Json;

namespace SOLMEZA.WebLib.AjaxHandlers.Logs
{
	public class GetBackupLogsData : SessionAwareHandlerBase
	{
		public override void ProcessRequest(HttpContext context)
		{
			string agentGuid	= context.Request["agentGuid"];

			// kill the session if the user doesn't have appropriate rights.
			AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid);

			var hash = new Hashtable();
			AdminInfo adminInfo = AdminInfo.GetLoggedInAdminInfo();
			ConfigLog.AddEntry(agentGuid, Xlate.Format("Admin {0} viewed the online backup logs.", adminInfo.Name));
			// The log entry above is written even when loading fails. On failure the reply carries
			// the exception message and its full text instead of details.
			try
			{
				hash["details"] = SolmezaHistory.Load(agentGuid);
				hash["success"] = true;
			}
			catch (Exception ex)
			{
				hash["success"] = false;
				hash["error"] = ex.Message;
				hash["stack"] = ex.ToString();
			}
			context.Response.ContentType = "application/json";
			context.Response.Write(JsonConvert.SerializeObject(hash));
		}
	}
}
