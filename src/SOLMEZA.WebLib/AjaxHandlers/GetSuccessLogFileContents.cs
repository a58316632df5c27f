/*
 * Serves one page of a script's success log for an agent as JSON, after checking the caller's
 * access to that agent. Unless the caller says the log is ready, it counts the agent's rows in
 * scriptAssignment for the given script or assignment, and treats zero rows as finished. A ready
 * log is read from the agent's SOLMEZA audit folder and parsed into a Hashtable. Its Events array
 * is cut down to the requested window by GetEvents. The JSON reply is compressed to match the
 * request's Accept-Encoding.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pridavex.Utility.Globalization;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;

namespace SOLMEZA.WebLib.AjaxHandlers
{
    class GetSuccessLogFileContents : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            // The agent GUID drives the access check, the log folder and both pending-count
            // queries.
            string agentGuid = context.Request["agentGuid"];

            long start;
            long limit;

            #region Verify Querystring/Post parameters
            // Paging defaults: a missing or non-numeric limit becomes 200 and a missing or
            // non-numeric start becomes 0, so a bare request returns the first 200 events.
            if (!long.TryParse(context.Request["limit"], out limit))
                limit = 200;

            if (!long.TryParse(context.Request["start"], out start))
                start = 0;

            // The access check runs before any file path is built or any database query is made
            // with this agent GUID.
            AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(agentGuid);

            // Path.GetFileName keeps only the last segment of the requested name, so
            // "sub\log.json" becomes "log.json" inside the SOLMEZA audit folder. A missing name
            // becomes "", which leaves the folder path itself, and File.Exists below is then
            // false.
            string logFilePath = Path.Combine(Path.Combine(new AgentPath(agentGuid).UserProfileAuditPath, "SOLMEZA"), Path.GetFileName(context.Request["logFilePath"] ?? ""));
            #endregion

            #region pending QC - determine ready status
            // Convert.ToBoolean accepts "true" or "false" in any letter case; when the parameter
            // is absent the handler goes on to check for pending work.
            bool ready = context.Request["ready"] != null ? Convert.ToBoolean(context.Request["ready"]) : false;
            if (!ready)
            {
                int numPending;
                long scriptId;
                // A numeric scriptId takes precedence: assignments are matched by script. Only
                // without one does the handler fall back to matching a single assignment row by
                // its id.
                if (long.TryParse(context.Request["scriptId"], out scriptId))
                {
                    string sql =
                        @"
					SELECT
						COUNT(*)
					FROM
						scriptAssignment
					WHERE
						agentGuid = @agentGuid
							AND
						scriptId = @scriptId";

                    SQLParams sqlParams = new SQLParams();
                    sqlParams.Add("agentGuid", agentGuid);
                    sqlParams.Add("scriptId", scriptId);
                    numPending = SQLClientExecute.ScalarOperation<int>(sql, sqlParams);
                }
                else
                {
                    long scriptAssignmentId;
                    if (long.TryParse(context.Request["scriptAssignmentId"], out scriptAssignmentId))
                    {
                        string sql =
                            @"
					SELECT
						COUNT(*)
					FROM
						scriptAssignment
					WHERE
						agentGuid = @agentGuid
							AND
						id = @scriptAssignmentId";

                        SQLParams sqlParams = new SQLParams();
                        sqlParams.Add("agentGuid", agentGuid);
                        sqlParams.Add("scriptAssignmentId", scriptAssignmentId);
                        numPending = SQLClientExecute.ScalarOperation<int>(sql, sqlParams);
                    }
                    else
                    {
                        // With neither id numeric, this plain-text error is written and the
                        // handler returns before the content type becomes JSON and before
                        // compression is set up.
                        string msg = Xlate.Translate("Invalid Parameters, numeric scriptId querystring/post values required.");
                        context.Response.Write(string.Format("{{ success: false, msg: '{0}' }}", msg));
                        return;
                    }
                }

                // For example, a count of 1 leaves ready false, and the reply is then just
                // {"ready":false} with no log.
                ready = (numPending == 0); //if no pending scriptAssignments, log must be finished
            }
            #endregion

            #region Build response
            // The reply always carries "ready". When ready is true it also carries "success", plus
            // either "log" with "recordCount" or an "errorMsg".
            Hashtable response = new Hashtable();
            response["ready"] = ready;

            if (ready)
            {
                #region pending QC - attempt to deserialize file, if failure, there was probably a problem and SOLMEZA needs to fix it
                try
                {
                    if (File.Exists(logFilePath))
                    {
                        Hashtable log = null;
                        try
                        {
                            using (StreamReader reader = new StreamReader(logFilePath))
                            {
                                // Deserializing into a Hashtable leaves nested JSON arrays as
                                // Newtonsoft JArray values, which is why Events is read back as a
                                // JArray.
                                log = (Hashtable)JsonConvert.DeserializeObject(reader.ReadToEnd(), typeof(Hashtable));
                                if (log != null && log["Events"] != null)
                                {
                                    // recordCount is the total number of events before paging, so
                                    // the client can page through the whole log with start and
                                    // limit.
                                    response["recordCount"] = (log["Events"] as JArray).Count;
                                    log["Events"] = new JArray(GetEvents(log["Events"] as JArray, start, limit));
                                }
                                reader.Close();
                            }                         
                        }
                        catch (Exception) { throw; }

                        // A file whose content parses to null still counts as success, with a null
                        // log.
                        response["ready"] = true;
                        response["logFilePath"] = context.Request["logFilePath"];
                        response["success"] = true;
                        response["log"] = log;
                    }
                    else
                    {
                        response["success"] = false;
                        response["ready"] = true;
                        response["errorMsg"] = Xlate.Translate("Exception log does not exist.");
                    }
                }
                catch (Exception ex)
                {
                    // Parse and read errors rethrown from the inner block land here. The exception
                    // message is followed by the translated text.
                    response["success"] = false;
                    response["ready"] = true;
                    response["errorMsg"] = ex.Message + " " + Xlate.Translate("Unable to parse the exception log.");
                }
                #endregion
            }

            #endregion
            // Compression must be configured before anything is written, because it wraps the
            // response filter that the body passes through.
            ConfigureHttpCompression(context);
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(response));
        }


        private static void ConfigureHttpCompression(HttpContext context)
        {
            // Without an Accept-Encoding header the response is left uncompressed and no Vary
            // entry is added.
            if (!string.IsNullOrEmpty(context.Request.Headers["Accept-Encoding"]))
            {
                // GZIP is checked first, so a client listing both gzip and deflate gets gzip.
                if (context.Request.Headers["Accept-Encoding"].ToUpperInvariant().Contains("GZIP"))
                {
                    context.Response.Filter = new GZipStream(context.Response.Filter, CompressionMode.Compress);
                    context.Response.AppendHeader("Content-encoding", "gzip");
                }
                else if (context.Request.Headers["Accept-Encoding"].ToUpperInvariant().Contains("DEFLATE"))
                {
                    context.Response.Filter = new DeflateStream(context.Response.Filter, CompressionMode.Compress);
                    context.Response.AppendHeader("Content-encoding", "deflate");
                }

                // Responses can differ by Accept-Encoding, so caches are told to key on that
                // header.
                context.Response.Cache.VaryByHeaders["Accept-encoding"] = true;
            }
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Skips startPosition events and then takes up to recordsToReturn. For example, with 500
        /// events, start 200 and limit 200, events 200 to 399 are returned. A start past the end
        /// yields an empty sequence.
        /// </summary>
        public static IEnumerable<JToken> GetEvents(JArray inputArray, long startPosition, long recordsToReturn)
        {
            return inputArray.Skip((int)startPosition).Take((int)recordsToReturn);
        }
    }
}
