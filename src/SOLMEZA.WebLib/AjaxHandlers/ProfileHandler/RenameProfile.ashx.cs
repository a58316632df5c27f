/*
 * Renames a backup profile for an admin who holds the configure right, writes an admin log entry
 * and answers with a JSON success flag.
 */
using System;
using System.Collections;
using Valtania.Diagnostics;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.Utility.Globalization;
using SOLMEZA.WebLib.Object;
using Newtonsoft.Json;


namespace SOLMEZA.WebLib.AjaxHandlers.ProfileHandler
{
	/// <summary>
	/// This page responds to Ajax call to rename a profile.
	/// </summary>
	public class RenameProfile : System.Web.IHttpHandler
	{
		public void ProcessRequest(System.Web.HttpContext context)
		{
			var resultsHash = new Hashtable();

			try
			{
				FunctionAccess.EndCurrentResponseIfUserCannotAccess(VSASession.GetSessionId(), FunctionAccess.TabId.SystemTools, FunctionAccess.FunctionId.SettingsManageSOLMEZA_Configure);
				// A missing or malformed guid makes the Guid constructor throw, and the catch
				// below turns that into success false with the exception message.
				Guid profileGuid = new Guid(context.Request["guid"]);
				string newName = context.Request["newName"];
				Contract.Assert(!String.IsNullOrEmpty(newName), "Name not specified");
				Profile profile = SolmezaFactory.Instance.Create<Profile>(profileGuid);
				// A profile that is not modifiable yields success false with no msg, and nothing
				// is renamed or logged.
				if (profile.IsModifiable)
				{
					Profile.RenameBackupProfile(profileGuid, newName);
					// profile.Name is read from the object loaded before the rename call.
					AdminLog.AddEntry(Xlate.Format("Profile '{0}' was renamed to '{1}'", profile.Name, newName));
					resultsHash["success"] = true;
				}
				else
				{
					resultsHash["success"] = false;
				}
			}
			catch (Exception e)
			{
				resultsHash["success"] = false;
				resultsHash["msg"] = e.Message;
			}

			context.Response.ContentType = "application/json";
			context.Response.Write(JsonConvert.SerializeObject(resultsHash));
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
