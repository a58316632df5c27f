/*
 * Serves an agent's exception log over AJAX. After the access check it builds a path inside the
 * agent's SOLMEZA audit folder and sets readiness from a scriptAssignment count, keyed by scriptId
 * or else by scriptAssignmentId. When ready, it loads the XML log, converts it to JSON, deletes
 * the file and writes the result. A request with neither id gets a translated error straight away.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.Utility.Globalization;
using Newtonsoft.Json;

namespace SOLMEZA.WebLib.AjaxHandlers
{
	public class GetExceptionLogFileContents: IHttpHandler, IRequiresSessionState
	{
		public void ProcessRequest(HttpContext context)
		{
			context.Response.ContentType = "text/plain";
			string	agentGuid	= context.Request["agentGuid"];

			// kill the session if the user doesn't have appropriate rights.
			AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid);

			// Path.GetFileName keeps only the last segment of the requested name, so "a\b\log.xml"
			// resolves to "log.xml" within the agent's SOLMEZA folder. A missing value becomes an
			// empty name.
			string logFilePath = Path.Combine(Path.Combine(new AgentPath(agentGuid).UserProfileAuditPath, "SOLMEZA"), Path.GetFileName(context.Request["logFilePath"] ?? ""));
			long scriptId, scriptAssignmentId;
			bool	ready = false;

			if (Int64.TryParse(context.Request["scriptId"], out scriptId))
			{
				// ready is true only when the count is zero, meaning no scriptAssignment row for
				// this agent and script is present.
				ready = 0 == SQLClientExecute.ScalarOperation<int>(@"
					SELECT
						COUNT(*)
					FROM
						scriptAssignment
					WHERE
						agentGuid = @agentGuid
							AND
						scriptId = @scriptId",
					new SQLParams()
						.Add("agentGuid", agentGuid)
						.Add("scriptId", scriptId)
					);
			}
			else if (Int64.TryParse(context.Request["scriptAssignmentId"], out scriptAssignmentId))
			{
				ready = 0 == SQLClientExecute.ScalarOperation<int>(@"
					SELECT
						COUNT(*)
					FROM
						scriptAssignment
					WHERE
						agentGuid = @agentGuid
							AND
						id = @scriptAssignmentId",
					new SQLParams()
						.Add("agentGuid", agentGuid)
						.Add("scriptAssignmentId", scriptAssignmentId)
					);
			}
			else
			{
				var msg = Xlate.Translate("Invalid Parameters, numeric scriptId querystring/post values required.");
				// Returns before the JSON body is built, so this reply carries no ready flag.
				context.Response.Write(string.Format("{{ success: false, msg: '{0}' }}", msg));
				return;
			}

			var	hash	= new Hashtable();
			hash["ready"] = ready;

			if (ready)
			{
				// parse the log file
				try
				{
					if (File.Exists(logFilePath))
					{
						var	doc	= new XmlDocument();
						doc.PreserveWhitespace = false;
						doc.Load(logFilePath);
						// The root element becomes a JSON object keyed by its name, which is read
						// back as a Hashtable so it nests inside the response hash.
						string json = JsonConvert.SerializeXmlNode(doc.DocumentElement);
						var	obj	= JsonConvert.DeserializeObject<Hashtable>(json);

						// delete the log once we've loaded it into memory
						try
						{
							// A failed delete is ignored, so the parsed contents are still
							// returned.
							File.Delete(logFilePath);
						}
						catch (Exception) { }

						hash["success"] = true;
						hash["logContents"] = obj;
					}
					else
					{
						hash["success"] = false;
						hash["errorMsg"] = Xlate.Translate("Exception log does not exist.");
					}
				}
				catch (Exception)
				{
					hash["success"] = false;
					hash["errorMsg"] = Xlate.Translate("Unable to parse the exception log.");
				}
			}

			context.Response.Write(JsonConvert.SerializeObject(hash));
		}

		public bool IsReusable
		{
			get
			{
				return false;
			}
		}
	}
}
