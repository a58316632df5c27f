// Stands in for Pridavex.PLS.Authority.Inspector, the licence server (KPLS) client that BillingService calls: it posts
// to the licence server and hands back what the server answered. It holds no key and makes none.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Pridavex.PLS.Authority.Exceptions;

namespace Pridavex.PLS.Authority
{
    /// <summary>The licence server's answer to ServerAuthenticate.ashx.</summary>
    [DataContract]
    public class ServerAuthenticateResponse
    {
        [DataMember] public string session_key;
        [DataMember] public string account_expiration;
    }

    public class Inspector
    {
        /// <summary>appSettings entry holding the licence server's base address, e.g. http://127.0.0.1:port/endpoints/</summary>
        public const string BaseAddressSetting = "BillingServiceBaseAddress";

        public ServerAuthenticateResponse AuthenticateServer(string url, decimal partitionId)
        {
            string answer = Post(url, "{\"partition_id\":" + partitionId.ToString(CultureInfo.InvariantCulture) + "}");
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(answer)))
                {
                    return (ServerAuthenticateResponse)new DataContractJsonSerializer(typeof(ServerAuthenticateResponse)).ReadObject(stream);
                }
            }
            catch (SerializationException e)
            {
                throw new RequestFailed(string.Format("Invalid answer from {0}: {1}", url, answer), e);
            }
        }

        public void RegisterServer()
        {
            Post(ConfigurationManager.AppSettings[BaseAddressSetting] + "RegisterServer.ashx",
                "{\"server_name\":\"" + Environment.MachineName + "\"}");
        }

        private static string Post(string url, string json)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Proxy = null;
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return client.UploadString(url, "POST", json);
                }
            }
            catch (WebException e)
            {
                string answer = null;
                if (e.Response != null)
                {
                    using (StreamReader reader = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        answer = reader.ReadToEnd();
                    }
                }
                HttpWebResponse http = e.Response as HttpWebResponse;
                throw new RequestFailed(http != null
                    ? string.Format("Licence server refused {0}: {1} {2} {3}", url, (int)http.StatusCode, http.StatusDescription, answer)
                    : string.Format("Could not reach the licence server at {0}: {1}", url, e.Message), e);
            }
        }
    }
}
