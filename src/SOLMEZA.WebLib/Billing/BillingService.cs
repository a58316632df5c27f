/*
 * Talks to the remote licensing service on behalf of agents and keeps each partition's service
 * session key cached in the partnerPartitions table. Public operations such as Install, Uninstall
 * and GetEncryptedAgentSessionKey go through MakeAPICall. It looks up the agent's partition and
 * sends the request with the cached key. If there is no key, or the service rejects the key, it
 * gets a fresh one through the Inspector's server authentication and tries once more.
 * AttemptAPICall posts the JSON and turns HTTP failures into the nested Failure subclasses.
 * Callers use the shared Instance, which a subclass can replace because the setter and the main
 * methods are open to it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.IO;
using Valtania.Diagnostics;
using Valtania.DB;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.KServer;
using Valtania.DB.SQL;
using Valtania.Net;
using Pridavex.PLS.Authority;
using Pridavex.PLS.Authority.Exceptions;

namespace SOLMEZA.WebLib.Billing
{
    public class BillingService
    {
        private const string KPLSviaSOLMEZADebugKey = "KPLSviaSOLMEZA";
        private const string EmptySessionKey = "0";

        /// <summary>
        /// A single WebClientWrapper is used for every API call made by this instance.
        /// </summary>
        protected internal WebClientWrapper m_webClient;

        /// <summary>
        /// The JsonProperty names are the field names the service expects. VSASessionKey is filled
        /// in by MakeAPICall, not by the caller.
        /// </summary>
        protected class InstallRequest : IAPIRequest
        {
            [JsonProperty(PropertyName = "session_key")]
            public string VSASessionKey { get; set; }

            [JsonProperty(PropertyName = "agent_guid")]
            public string AgentGuid { get; set; }

            [JsonProperty(PropertyName = "agent_displayname")]
            public string AgentDisplayName { get; set; }

            [JsonProperty(PropertyName = "application_id")]
            public string ApplicationID { get; set; }
        }

        protected class UninstallRequest : IAPIRequest
        {
            [JsonProperty(PropertyName = "session_key")]
            public string VSASessionKey { get; set; }

            [JsonProperty(PropertyName = "agent_guid")]
            public string AgentGuid { get; set; }

            [JsonProperty(PropertyName = "application_id")]
            public string ApplicationID { get; set; }
        }

        protected class GetAgentSessionKeyRequest : IAPIRequest
        {
            [JsonProperty(PropertyName = "session_key")]
            public string VSASessionKey { get; set; }

            [JsonProperty(PropertyName = "agent_guid")]
            public string AgentGuid { get; set; }

            /// <summary>
            /// A null display name or expiration is left out of the JSON instead of being sent as
            /// null.
            /// </summary>
            [JsonProperty(PropertyName = "agent_displayname", NullValueHandling = NullValueHandling.Ignore)]
            public string AgentDisplayName { get; set; }

            [JsonProperty(PropertyName = "expiration", NullValueHandling = NullValueHandling.Ignore)]
            public int Expiration { get; set; }
        }

        /// <summary>
        /// Only agent_session_key is read from the GetAgentSessionKey reply; any other fields are
        /// ignored.
        /// </summary>
        protected class GetAgentSessionKeyResponse
        {
            [JsonProperty(PropertyName = "agent_session_key")]
            public string SessionKey { get; set; }
        }

        [CoverageExclude]
        public class Failure : Exception
        {
            public Failure(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        [CoverageExclude]
        public class AccountExpired : Failure
        {
            public AccountExpired(string message)
                : base(message, null)
            {
            }

            public AccountExpired(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        [CoverageExclude]
        public class TransportError : Failure
        {
            public TransportError(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        [CoverageExclude]
        public class UnknownHttpError : Failure
        {
            public UnknownHttpError(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        [CoverageExclude]
        public class BadRequest : Failure
        {
            public BadRequest(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        /// <summary>
        /// Raised for HTTP 401 and 406. MakeAPICall catches it once to fetch a fresh session key
        /// and retry.
        /// </summary>
        [CoverageExclude]
        public class InvalidVSASessionKey : Failure
        {
            public InvalidVSASessionKey(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        [CoverageExclude]
        public class ServerError : Failure
        {
            public ServerError(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        [CoverageExclude]
        public class ServiceUnavailable : Failure
        {
            public ServiceUnavailable(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        [CoverageExclude]
        public class InvalidData : Failure
        {
            public InvalidData(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        /// <summary>
        /// Created once by the static constructor. The protected internal setter lets a subclass
        /// instance replace it.
        /// </summary>
        public static BillingService Instance { get; protected internal set; }

        static BillingService()
        {
            Instance = new BillingService();
        }

        /// <summary>
        /// MakeAPICall needs AgentGuid to find the partition and overwrites VSASessionKey, so both
        /// must be settable.
        /// </summary>
        protected internal interface IAPIRequest
        {
            string VSASessionKey { get; set; }
            string AgentGuid { get; set; }
        }

        protected readonly string SOLMEZAApplicationID = "solmeza";

        protected internal BillingService()
        {
            m_webClient = new WebClientWrapper();
        }

        /// <summary>
        /// AttemptAPICall asserts that this value ends with "/", because page names are appended to
        /// it directly.
        /// </summary>
        protected internal string BaseURI 
        { 
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["BillingServiceBaseAddress"] ?? "https://licensing.example/endpoints/";
            }
        }

        /// <summary>
        /// Registers the logged-in admin's partition if needed, then authenticates the server for
        /// that partition. A date is returned only when the service hands back no session key and
        /// does report an expiration; otherwise the result is null.
        /// </summary>
        public DateTime? ExpirationDate
        {
            get
            {
                DateTime? ret = null;

                AdminInfo adminInfo = AdminInfo.GetLoggedInAdminInfo();
                decimal partitionId = Convert.ToDecimal(adminInfo.PartitionId);
                RegisterPartitionIfNecessary(partitionId);

                DynamicDebugLogType LogKPLSAccessInSOLMEZA = Params.LogKPLSAccessInSOLMEZA;
                DynamicDebugLog.Log(LogKPLSAccessInSOLMEZA, String.Format("Calling ServerAuthenticate with partitionId {0}", partitionId), KPLSviaSOLMEZADebugKey);

                Inspector inspector = new Inspector();
                ServerAuthenticateResponse serverAuthenticate = inspector.AuthenticateServer(BaseURI + "ServerAuthenticate.ashx", partitionId);
                DynamicDebugLog.Log(LogKPLSAccessInSOLMEZA, String.Format("Got response from ServerAuthenticate, account expiration: {0}", serverAuthenticate.account_expiration), KPLSviaSOLMEZADebugKey);
                
                // An empty session key means the cached partition key can no longer be used, so
                // the stored sessionID is cleared. The next MakeAPICall then reads "0" and fetches
                // a fresh key.
                if (String.IsNullOrEmpty(serverAuthenticate.session_key))
                {
                    if (serverAuthenticate.account_expiration != null)
                    {
                        // The en-US culture fixes how the month and day order in the service's
                        // expiration string is read, whatever the server's own culture is.
                        var invariantCulture = new System.Globalization.CultureInfo("en-US");
                        ret = Convert.ToDateTime(serverAuthenticate.account_expiration, invariantCulture);
                    }

                    string getCachedVSASessionKeySql = @"
						UPDATE
							partnerPartitions
						SET 
							sessionID = NULL
						WHERE
							partitionId = @partitionId
					";
                    SQLParams sqlParams = new SQLParams();
                    sqlParams.Add("partitionId", adminInfo.PartitionId);
                    SQLClientExecute.NonQueryOperation(getCachedVSASessionKeySql, sqlParams);
                }
                
                return ret;
            }
        }

        /// <summary>
        /// The agent's display name is looked up before the call so the service receives it with
        /// the GUID.
        /// </summary>
        public virtual void Install(string agentGuid)
        {
            AgentName agent = new AgentName(agentGuid);

            MakeAPICall("InstallAgent.ashx", new InstallRequest
            {
                AgentGuid = agentGuid,
                AgentDisplayName = agent.DisplayName,
                ApplicationID = SOLMEZAApplicationID
            });
        }

        public virtual void Uninstall(string agentGuid)
        {
            MakeAPICall("UninstallAgent.ashx", new UninstallRequest
            {
                AgentGuid = agentGuid,
                ApplicationID = SOLMEZAApplicationID
            });

        }

        /// <summary>
        /// Passes 4 as the expiration value to the two-argument overload; its exceptions reach the
        /// caller unchanged.
        /// </summary>
        public virtual string GetEncryptedAgentSessionKey(string agentGuid)
        {
            try
            {
                return
                    GetEncryptedAgentSessionKey(agentGuid, 4);
            }
            catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The raw reply text comes back through MakeAPICall's out parameter, including the retry
        /// with a fresh partition key when needed.
        /// </summary>
        public virtual string GetEncryptedAgentSessionKey(string agentGuid, int sessionTimeOut)
        {

            string response;
            MakeAPICall("GetAgentSessionKey.ashx", new GetAgentSessionKeyRequest
            {
                AgentGuid = agentGuid,
                AgentDisplayName = new AgentName(agentGuid).DisplayName,
                Expiration = sessionTimeOut
            }, out response);

            try
            {
                // Malformed JSON is reported as InvalidData. A reply without agent_session_key
                // instead yields a null key.
                GetAgentSessionKeyResponse parsedResponse = JsonConvert.DeserializeObject<GetAgentSessionKeyResponse>(response);
                return parsedResponse.SessionKey;
            }
            catch (Exception e)
            {
                throw new InvalidData("Invalid response from server", e);
            }
        }

        /// <summary>
        /// Calls AttemptAPICall directly with the agent session key, so there is no partition
        /// session key and no retry on rejection. The requested names are sent as one comma-joined
        /// string.
        /// </summary>
        public Dictionary<string, string> GetKeys(string agentSessionKey, params string[] keys)
        {
            string response;
            AttemptAPICall("GetKeys.ashx", new Dictionary<string, object>
            {
                {"agent_session_key", agentSessionKey},
                {"keyname_list", String.Join(",", keys)}
            }, out response);

            try
            {
                Dictionary<string, string> nameValuePairs = new Dictionary<string, string>();
                JObject jsonResponse = JObject.Parse(response);
                // The reply's keyname_list is parsed as comma-separated name=value pairs; for
                // example "a@1=x,b@1=y" becomes {a@1: x, b@1: y}. If a name repeats, the later
                // value wins. A missing field or a pair without '=' ends up as InvalidData.
                foreach (var nameValuePair in ((string)jsonResponse["keyname_list"]).Split(','))
                {
                    var namePair = nameValuePair.Split(new char[] { '=' });
                    nameValuePairs[namePair[0]] = namePair[1];
                }
                return nameValuePairs;
            }
            catch (Exception e)
            {
                throw new InvalidData("Invalid response from server", e);
            }
        }

        /// <summary>
        /// Each key name sent to GetKeys carries "@" plus one of these version numbers, so changing
        /// a number changes which stored key is requested.
        /// </summary>
        public class S3AccessCredentials
        {
            public string IDKey { get; set; }

            public string SecretKey { get; set; }

            public string BucketName { get; set; }

            public static int IDKeyLatestVersion = 1;
            public static int SecretKeyLatestVersion = 1;
            public static int BucketNameLatestVersion = 1;
        }

        /// <summary>
        /// Requests the three versioned names through the shared Instance and reads them back by
        /// the same names. For example, "s3AccessKeyId@1" fills IDKey. A name missing from the
        /// reply throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public S3AccessCredentials GetS3AccessCredentials(string agentSessionKey)
        {
            var response = Instance.GetKeys(
                agentSessionKey,
                "s3AccessKeyId@" + S3AccessCredentials.IDKeyLatestVersion,
                "s3SecretAccessKey@" + S3AccessCredentials.SecretKeyLatestVersion,
                "s3NameSpaceId@" + S3AccessCredentials.BucketNameLatestVersion
            );

            return new S3AccessCredentials
            {
                IDKey = response["s3AccessKeyId@" + S3AccessCredentials.IDKeyLatestVersion],
                SecretKey = response["s3SecretAccessKey@" + S3AccessCredentials.SecretKeyLatestVersion],
                BucketName = response["s3NameSpaceId@" + S3AccessCredentials.BucketNameLatestVersion],
            };
        }

        /// <summary>
        /// Returns the partition's stored sessionID as text. When the scalar result is null, "0" is
        /// returned, which is the marker MakeAPICall reads as no cached key.
        /// </summary>
        protected string GetCachedVSASessionKey(decimal partitionId)
        {
            #region Local Sql
            string getCachedVSASessionKeySql = @"
				SELECT
					sessionID
				FROM
					partnerPartitions
				WHERE
					partitionId = @partitionId
			";
            #endregion

            object output;
            SQLParams sqlParams = new SQLParams();
            sqlParams.Add("partitionId", partitionId);

            output = SQLClientExecute.ScalarOperation(getCachedVSASessionKeySql, sqlParams);

            if (output == null)
                return "0";

            return output.ToString();
        }

        /// <summary>
        /// Asks the Inspector to register the server when the partition has no row or no serverKey.
        /// It is called before every server authentication here.
        /// </summary>
        protected void RegisterPartitionIfNecessary(decimal partitionId)
        {
            #region Local Sql

            // The CASE turns a null serverKey into a NULL result, so one null check covers both an
            // unregistered server and a missing partition row.
            string checkPartitionRegistrationSql = @"
				SELECT
					CASE WHEN serverKey IS NULL THEN NULL ELSE orgFK END
				FROM
					partnerPartitions
				WHERE
					partitionId = @partitionId
			";
            #endregion

            object orgFK;
            SQLParams sqlParams = new SQLParams();
            sqlParams.Add("partitionId", partitionId);

            orgFK = SQLClientExecute.ScalarOperation(checkPartitionRegistrationSql, sqlParams);

            //If we get a null then no match exists in table and we must register.
            //If orgFK is null, server is not registered so we must register
            if (orgFK == null)
            {
                DynamicDebugLogType LogKPLSAccessInSOLMEZA = Params.LogKPLSAccessInSOLMEZA;

                DynamicDebugLog.Log(
                    LogKPLSAccessInSOLMEZA,
                    String.Format("Calling RegisterServer"),
                    KPLSviaSOLMEZADebugKey);

                Inspector inspector = new Inspector();
                inspector.RegisterServer();
            }
        }

        /// <summary>
        /// Authenticates the server for the partition and returns its session key, or "0" when none
        /// is given. RequestFailed from the Inspector is rethrown as UnableToContactBillingServer.
        /// </summary>
        protected string GetFreshVSASessionKey(decimal partitionId)
        {
            RegisterPartitionIfNecessary(partitionId);

            ServerAuthenticateResponse serverAuthenticate;
            Inspector inspector;

            #region Local Scope
            DynamicDebugLogType LogKPLSAccessInSOLMEZA = Params.LogKPLSAccessInSOLMEZA;
            #endregion

            try
            {
                inspector = new Inspector();

                DynamicDebugLog.Log(
                    LogKPLSAccessInSOLMEZA,
                    String.Format("Calling ServerAuthenticate.ashx with partitionid {0}", partitionId),
                    KPLSviaSOLMEZADebugKey);

                serverAuthenticate = inspector.AuthenticateServer(BaseURI + "ServerAuthenticate.ashx", partitionId);

                DynamicDebugLog.Log(
                    LogKPLSAccessInSOLMEZA,
                    String.Format("Got response from ServerAuthenticate, account expiration: {0}", serverAuthenticate.account_expiration),
                    KPLSviaSOLMEZADebugKey);
            }
            catch (RequestFailed e)
            {
                throw new UnableToContactBillingServer(e.Message, e);
            }

            var invariantCulture = new System.Globalization.CultureInfo("en-US");

            // An expired account is reported only when there is also no session key; a returned
            // key is used whatever the expiration says.
            if (String.IsNullOrEmpty(serverAuthenticate.session_key) &&
                Convert.ToDateTime(serverAuthenticate.account_expiration, invariantCulture) < DateTime.UtcNow)
                throw new AccountExpired("trial has expired");

            // "0" is returned when the key is empty. MakeAPICall still sends it on its final
            // attempt.
            return !String.IsNullOrEmpty(serverAuthenticate.session_key) ? serverAuthenticate.session_key : "0";
        }

        protected internal void MakeAPICall(string pageName, IAPIRequest requestInfo)
        {
            string response;
            MakeAPICall(pageName, requestInfo, out response);
        }

        /// <summary>
        /// Flow: read the cached key. If it is "0", go straight to a fresh key. Otherwise try the
        /// call, and on InvalidVSASessionKey get a fresh key and try exactly once more. Any failure
        /// on that last attempt, including another InvalidVSASessionKey, reaches the caller.
        /// response stays null unless an attempt returns.
        /// </summary>
        protected internal void MakeAPICall(string pageName, IAPIRequest requestInfo, out string response)
        {
            Contract.Assert(requestInfo != null);

            response = null;
            decimal partitionId = new AgentData(requestInfo.AgentGuid).PartitionId;
            // The cached key is read per partition, so agents in the same partition share it.
            requestInfo.VSASessionKey = GetCachedVSASessionKey(partitionId);

            bool needsFreshSessionKey = false;
            if (requestInfo.VSASessionKey == "0")
            {
                needsFreshSessionKey = true;
            }
            else
            {
                try
                {
                    AttemptAPICall(pageName, requestInfo, out response);
                }
                catch (InvalidVSASessionKey)
                {
                    needsFreshSessionKey = true;
                }
            }

            if (needsFreshSessionKey)
            {
                requestInfo.VSASessionKey = GetFreshVSASessionKey(partitionId);
                AttemptAPICall(pageName, requestInfo, out response);
            }
        }

        /// <summary>
        /// Serializes requestInfo to JSON and POSTs it to BaseURI plus pageName. Success returns
        /// the body through response. A WebException carrying an HTTP response is mapped by status
        /// code. A WebException without one becomes TransportError, and any other exception becomes
        /// a plain Failure.
        /// </summary>
        protected internal void AttemptAPICall(string pageName, object requestInfo, out string response)
        {
            DynamicDebugLogType LogKPLSAccessInSOLMEZA = Params.LogKPLSAccessInSOLMEZA;

            Contract.Assert(BaseURI != null && BaseURI.EndsWith("/"), "BaseURI invalid");
            response = null;
            string url = BaseURI + pageName;
            try
            {
                // The Content-Type header is added on the shared client for each call, before the
                // body is serialized.
                m_webClient.Headers.Add("Content-Type", "application/json");
                string requestMessage = JsonConvert.SerializeObject(requestInfo);
                DynamicDebugLog.Log(
                    LogKPLSAccessInSOLMEZA,
                    String.Format("Posting to {0}", url),
                    KPLSviaSOLMEZADebugKey);

                response = m_webClient.UploadData(url, "POST", requestMessage);

                DynamicDebugLog.Log(
                    LogKPLSAccessInSOLMEZA,
                    String.Format("Success from {0}", url),
                    KPLSviaSOLMEZADebugKey);
            }
            catch (WebException e)
            {
                // The error body is read only so it can be logged. If there is no response stream,
                // the read fails silently and the log shows "No Response from Server".
                try
                {
                    using (StreamReader responseStream = new StreamReader(e.Response.GetResponseStream()))
                    {
                        response = responseStream.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                }

                if (e.Response is HttpWebResponse)
                {
                    var err = (HttpWebResponse)e.Response;
                    DynamicDebugLog.Log(
                        LogKPLSAccessInSOLMEZA,
                        String.Format("Failed on {0} - {1} {2}: {3}", url, (int)err.StatusCode, err.StatusCode, response ?? "No Response from Server"),
                        KPLSviaSOLMEZADebugKey);

                    // Each case throws from inside the WebException handler. The sibling catch
                    // (Exception) below does not catch exceptions thrown from another catch block,
                    // so these typed errors reach the caller without being wrapped again.
                    switch (err.StatusCode)
                    {
                        case HttpStatusCode.PaymentRequired:
                            throw new AccountExpired(String.Format("Failed to connect to {0}. Account Expired.", pageName), e);
                        case HttpStatusCode.BadRequest:
                            throw new BadRequest(String.Format("Failed to connect to {0}. Bad request.", pageName), e);
                        case HttpStatusCode.Unauthorized:
                            throw new InvalidVSASessionKey(String.Format("Failed to connect to {0}. Invalid Partition Key.", pageName), e);
                        case HttpStatusCode.NotAcceptable:
                            throw new InvalidVSASessionKey(String.Format("Failed to connect to {0}. Invalid Partition Key.", pageName), e);
                        case HttpStatusCode.InternalServerError:
                            throw new ServerError(String.Format("Failed to connect to {0}. Server Error.", pageName), e);
                        case HttpStatusCode.ServiceUnavailable:
                            throw new ServiceUnavailable(String.Format("Failed to connect to {0}. Service Unavailable.", pageName), e);
                        default:
                            throw new UnknownHttpError(String.Format("Failed to connect to {0}", pageName), e);
                    }
                }
                // Reached when the WebException has no HTTP response, for example a failed
                // connection.
                throw new TransportError(String.Format("Failed to connect to {0}", pageName), e);
            }
            catch (Exception e)
            {
                throw new Failure(String.Format("Failed to connect to {0}", pageName), e);
            }
        }
    }
}
