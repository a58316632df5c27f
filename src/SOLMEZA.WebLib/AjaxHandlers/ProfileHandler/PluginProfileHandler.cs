/*
 * Three JSON endpoints manage online backup profiles: delete one by guid, load one by guid, and
 * save one from a posted profile string. Each handler checks the session's access to the profiles
 * function, builds a Profile through SolmezaFactory, and writes a Hashtable serialized by
 * Json.NET. The client therefore gets an object with a success flag and, when an exception is
 * caught, its message under msg. Delete and save act only when the profile reports IsModifiable
 * and then write an admin log entry; otherwise success is false and no msg key is sent.
 */
namespace SOLMEZA.WebLib.AjaxHandlers.ProfileHandler
{
    using Valtania.Diagnostics;
    using SOLMEZA.WebLib.Object;
    using SOLMEZA.WebLib.Schedule;
    using Newtonsoft.Json;
    using Pridavex.Utility.Globalization;
    using Pridavex.SB.VSAInterop.Admin;
    using Pridavex.SB.VSAInterop.Agent;
    using Pridavex.SB.VSAInterop.Log;
    using Pridavex.SB.VSAInterop.Scheduler;
    using Pridavex.SB.VSAInterop.Security;
    using Pridavex.SB.VSAInterop.Web;
    using System;
    using System.Collections;
    using System.IO;
    using System.Web;

    public class DeleteProfile : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            Hashtable results = new Hashtable();

            try
            {
                // Unlike the load and save handlers, the access check here sits inside the try, so
                // an exception it throws becomes a success:false reply.
                FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                    VSASession.GetSessionId(),
                    FunctionAccess.TabId.v_pridavex_online_backup,
                    FunctionAccess.FunctionId.KoApiMyProfiles);

                // A missing or malformed guid field makes the Guid constructor throw, which the
                // catch below reports as msg.
                Guid guid = new Guid(context.Request["guid"]);
                Profile profile = SolmezaFactory.Instance.Create<Profile>(guid);

                // A profile that is not modifiable is left in place, with no log entry and no msg,
                // so the client only sees success:false.
                if (profile.IsModifiable)
                {
                    Profile.DeleteBackupProfile(guid);
                    // The name comes from the profile loaded before deletion, which is why the
                    // load happens first.
                    AdminLog.AddEntry(Xlate.Format("Deleted online backup profile '{0}'.", profile.Name));
                    results["success"] = true;
                }
                else
                {
                    results["success"] = false;
                }
            }
            catch (Exception e)
            {
                results["success"] = false;
                results["msg"] = e.Message;
            }

            // Serialize the object into JSON as result 
            context.Response.ContentType = "application/json";
            // For example, a failed delete serializes as {"success":false,"msg":"..."}.
            context.Response.Write(JsonConvert.SerializeObject(results));
        }

        public bool IsReusable
        {
            get
            {
                // Returning false means ASP.NET does not reuse the instance for later requests.
                return false;
            }
        }
    }

    public class LoadProfile : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // has the session ended
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                VSASession.GetSessionId(),
                FunctionAccess.TabId.v_pridavex_online_backup,
                FunctionAccess.FunctionId.KoApiMyProfiles);

            // hash table to store the results
            Hashtable results = new Hashtable();

            try
            {
                // retreieve the guid
                Guid guid = new Guid(context.Request["guid"]);
                Profile profile = SolmezaFactory.Instance.Create<Profile>(guid);

                results["success"] = true;
                // The whole Profile object is nested under the profile key and serialized with the
                // rest of the table.
                results["profile"] = profile;
            }
            catch (Exception e)
            {
                results["success"] = false;
                results["msg"] = e.Message;
            }

            // Serialize the object into JSON as result 
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(results));
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    public class SaveProfile : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // has the session ended
            int sessionId = VSASession.GetSessionId();
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(
                sessionId,
                FunctionAccess.TabId.v_pridavex_online_backup,
                FunctionAccess.FunctionId.KoApiMyProfiles);

            // hash table to store the results
            Hashtable results = new Hashtable();

            try
            {
                // The admin lookup is inside the try, so a failure here is reported to the client
                // as msg.
                AdminInfo admin = AdminInfo.GetLoggedInAdminInfo(sessionId);

                // Create the profile from the request
                string profile = context.Request["profile"];
                Profile profileObj = SolmezaFactory.Instance.Create<Profile>(profile);
                // The partition is assigned after the posted text is parsed, so it always replaces
                // any partition the client sent with the logged-in admin's.
                profileObj.PartitionId = admin.PartitionId;

                if (profileObj.IsModifiable)
                {
                    profileObj.Save();

                    // NewProfile is read after Save, and it picks between the created and modified
                    // log messages.
                    if (profileObj.NewProfile)
                    {
                        AdminLog.AddEntry(Xlate.Format("Created online backup profile named '{0}'.", profileObj.Name));
                    }
                    else
                    {
                        AdminLog.AddEntry(Xlate.Format("Modified online backup profile named '{0}'.", profileObj.Name));
                    }

                    Contract.Assert(profileObj.Guid != Guid.Empty, "Cannot have empty guid for a new profile");

                    results["success"] = true;
                    // The client receives the guid so that a newly created profile can be
                    // addressed by later load or delete calls.
                    results["newGuid"] = profileObj.Guid;
                }
                else
                {
                    results["success"] = false;
                }
            }
            catch (Exception e)
            {
                results["success"] = false;
                results["msg"] = e.Message;
            }

            // Serialize the object into JSON as result 
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(results));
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
