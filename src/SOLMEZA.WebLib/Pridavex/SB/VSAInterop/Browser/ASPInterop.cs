/*
 * Fetches the output of ASP pages on the same server by POSTing the session id to localhost with
 * the current request's scheme and port, returning raw bytes or an ASCII string. Failures are
 * reported through a ref exception parameter instead of being thrown, except in the wrappers that
 * rethrow it. SetupMachChecksTable uses a WHERE clause fetched this way to rebuild the logged-in
 * admin's machChecks rows, either selecting every matching agent except those listed or only the
 * listed agents that match.
 */
using System;
using System.Data;
using System.Text;
using System.Net;
using Pridavex.SB.VSAInterop.Utilities;

namespace Pridavex.SB.VSAInterop.Browser
{
	public class ASPInterop
	{
        [Obsolete("ASP is Obsolete")]
        public static byte[] GetData(string rootRelativePath, ref Exception caughtException)
        {
            // Uses a fresh instance, so SessionId falls back to the request's sessionId cookie.
            return new ASPInterop().FetchData(rootRelativePath, ref caughtException);
        }

        [Obsolete("ASP is Obsolete")]
        public static string GetString(string rootRelativePath, ref Exception caughtException)
        {
            return new ASPInterop().FetchString(rootRelativePath, ref caughtException);
        }

        [Obsolete("ASP is Obsolete")]
        public static string ServerRoot
        {
            get
            {
                StringBuilder retVal = new StringBuilder();

                if (System.Web.HttpContext.Current.Request.Url.AbsoluteUri.ToLowerInvariant().StartsWith("https"))
                {
                    retVal.Append("https://");
                }
                else
                {
                    retVal.Append("http://");
                }

                retVal.Append("localhost");

                if (!System.Web.HttpContext.Current.Request.Url.IsDefaultPort)
                {
                    retVal.Append(":");
                    retVal.Append(System.Web.HttpContext.Current.Request.Url.Port);
                }

                return retVal.ToString();
            }
        }

        [Obsolete("Derive a class from VSAInterop.MachineList.MachineListOperator or VSAInterop.MachineList.MachineListing instead")]
        public static string GetUserListWhereFromASP(string rootRelativePathToUserListWhereASP)
        {
            Exception caughtException = null;
            string retVal = GetString(rootRelativePathToUserListWhereASP, ref caughtException);
            if (caughtException != null)
            {
                throw caughtException;
            }
            return retVal;
        }

        [Obsolete("Derive a class from VSAInterop.MachineList.MachineListOperator or VSAInterop.MachineList.MachineListing instead")]
        public static string GetUserListWhereFromASP(string rootRelativePathToUserListWhereASP, ref Exception caughtException)
        {
            return GetString(rootRelativePathToUserListWhereASP, ref caughtException);
        }

        [Obsolete("Use VSAInterop.MachineList.FilterTableGenerator.SetupMachChecksTable instead")]
        public static void SetupMachChecksTable(bool selectAll, string exceptionList, string rootRelativePathToUserListWhereASP)
        {
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("^[\\s\\d,]+$");
            if (!r.IsMatch(exceptionList))
            {
                throw new ArgumentException("Invalid list of guids");
            }

            string listWhere = GetUserListWhereFromASP(rootRelativePathToUserListWhereASP);

            // Entries are trimmed and blank ones skipped below, so "12, ,34" acts on 12 and 34.
            string[] exceptionListGuids = exceptionList.Split(',');

            Admin.AdminInfo admin = Admin.AdminInfo.GetLoggedInAdminInfo();

            // get rid of whatever's in the machChecks table for this admin

            string sql = "DELETE FROM machChecks WHERE sessionAdminId = @sessionAdminId";

            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql);

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("sessionAdminId", admin.ID));

            // Clears this admin's earlier selection so the rows below replace it rather than add
            // to it.
            DB.GenericClient.ExecuteNonQuery(command);

            // Use INSERT INTO SELECT statements across all exceptionGuids
            if (selectAll)
            {
                // With selectAll, the list names agents to exclude: every agent matching the
                // fetched WHERE clause is inserted, then each listed one is deleted.
                sql = @"INSERT machChecks (sessionAdminId, agentGuid)
						(SELECT @sessionAdminId,
								agentGuid
						 FROM
								machNameTab WHERE " + listWhere + ");";

                command = new System.Data.SqlClient.SqlCommand(sql);

                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("sessionAdminId", admin.ID));

                DB.GenericClient.ExecuteNonQuery(command);


                // and then DELETE individually the ones that are excluded
                for (int i = 0; i < exceptionListGuids.Length; i++)
                {
                    string agentGuid = exceptionListGuids[i].Trim();
                    if (agentGuid.Length > 0)
                    {
                        sql = @"	DELETE FROM machChecks
									WHERE
										sessionAdminId = @sessionAdminId
											AND
										agentGuid = @agentGuid";

                        command = new System.Data.SqlClient.SqlCommand(sql);

                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter("sessionAdminId", admin.ID));
                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter("agentGuid", agentGuid));

                        DB.GenericClient.ExecuteNonQuery(command);
                    }
                }
            }
            else
            {
                for (int i = 0; i < exceptionListGuids.Length; i++)
                {
                    string agentGuid = exceptionListGuids[i].Trim();
                    if (agentGuid.Length > 0)
                    {
                        // Without selectAll, the list names agents to include, and each is
                        // inserted only if it also matches the fetched WHERE clause.
                        sql = @"	INSERT machChecks (sessionAdminId, agentGuid) 
									(SELECT
										@sessionAdminId,
										agentGuid
									FROM machNameTab
									WHERE
										agentGuid = @agentGuid
											AND
										agentGuid IN (SELECT agentGuid FROM machNameTab WHERE " + listWhere + "))";

                        command = new System.Data.SqlClient.SqlCommand(sql);

                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter("sessionAdminId", admin.ID));
                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter("agentGuid", agentGuid));

                        DB.GenericClient.ExecuteNonQuery(command);
                    }
                }
            }
		}

        /// <summary>
        /// An explicitly set value takes precedence over the cookie; with neither, reading the
        /// missing cookie's Value throws.
        /// </summary>
        string sessionId;
        [Obsolete("Use VSAInterop.Admin.VSASession.SessionId instead")]
        public string SessionId
        {
            get
            {
                if (sessionId != null)
                {
                    return sessionId;
                }
                return System.Web.HttpContext.Current.Request.Cookies["sessionId"].Value;
            }
            set
            {
                sessionId = value;
            }
        }

        /// <summary>
        /// On failure the exception is stored and null is returned; on success caughtException is
        /// not assigned, so it keeps whatever value the caller passed in.
        /// </summary>
        [Obsolete("ASP is Obsolete")]
        public byte[] FetchData(string rootRelativePath, ref Exception caughtException)
        {
            // The request goes to localhost, so a certificate name mismatch is accepted on connections to localhost only;
            // any other certificate error fails validation
            System.Net.Security.RemoteCertificateValidationCallback rcvc = (sender, certificate, chain, sslPolicyErrors) =>
                        {
                            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                                || (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch
                                    && sender is HttpWebRequest && ((HttpWebRequest)sender).RequestUri.IsLoopback);
                        };

            try
            {
                // The callback is added to the process-wide ServicePointManager only for this
                // request and removed in finally, even when the upload throws.
                ServicePointManager.ServerCertificateValidationCallback += rcvc;
                string requestURL = ServerRoot + rootRelativePath;

                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    // Sends the session id as the cookieSession form field, ASCII-encoded and not
                    // URL-encoded.
                    string parameters = "cookieSession=" + SessionId;

                    return client.UploadData(requestURL, "POST", Encoding.ASCII.GetBytes(parameters));
                }
            }
            catch (Exception e)
            {
                caughtException = e;
                return null;
            }
            finally
            {
               ServicePointManager.ServerCertificateValidationCallback -= rcvc;
            }
        }

        [Obsolete("ASP is Obsolete")]
        public string FetchString(string rootRelativePath, ref Exception caughtException)
        {
            byte[] retVal = FetchData(rootRelativePath, ref caughtException);
            // Returns null whenever caughtException is non-null, including when the caller passed
            // one in; otherwise it decodes the bytes as ASCII.
            if (caughtException != null)
            {
                return null;
            }
            return Encoding.ASCII.GetString(retVal);
        }
	}
}
