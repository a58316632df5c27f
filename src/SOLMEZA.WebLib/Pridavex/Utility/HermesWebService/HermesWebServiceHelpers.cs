using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;

namespace Pridavex.Utility.HermesWebService
{
    /// <summary>
    /// Client of the Hermes web service (the VSA's transaction host). A call is an HTTP POST of form fields
    /// (payload, transaction, operation, handler, priority, appSessionId, adminId, partitionId[, agentGuid])
    /// to Url (as set, else appSettings "HermesWebServiceUrl"); the reply is an XML document whose root's
    /// child elements hold the result strings (the first: the id of the scheduled task, or a SysError).
    /// </summary>
    public class HermesWebServiceHelpers
    {
        private static string s_url;

        public static string Url
        {
            // A Url set in code wins over appSettings and is shared by every instance and thread,
            // since the field is static. Setting it back to null falls back to the config value.
            get { return s_url ?? ConfigurationManager.AppSettings["HermesWebServiceUrl"]; }
            set { s_url = value; }
        }

        public string[] makeHermesDuplexCall(XmlDocument payload, string transaction, string operation, string handler,
            int priority, int appSessionId, int adminId, decimal partitionId)
        {
            return makeHermesDuplexCall(payload, transaction, operation, handler, priority, appSessionId, adminId, partitionId, null);
        }

        public string[] makeHermesDuplexCall(XmlDocument payload, string transaction, string operation, string handler,
            int priority, int appSessionId, int adminId, decimal partitionId, string agentGuid)
        {
            NameValueCollection fields = new NameValueCollection();
            fields["payload"] = payload.OuterXml;
            fields["transaction"] = transaction;
            fields["operation"] = operation;
            fields["handler"] = handler;
            // Invariant culture keeps the number text the same on every server locale, so a
            // partitionId of 1.5 is never sent as "1,5".
            fields["priority"] = priority.ToString(CultureInfo.InvariantCulture);
            fields["appSessionId"] = appSessionId.ToString(CultureInfo.InvariantCulture);
            fields["adminId"] = adminId.ToString(CultureInfo.InvariantCulture);
            fields["partitionId"] = partitionId.ToString(CultureInfo.InvariantCulture);
            // With no agentGuid the form field is left out rather than sent empty.
            if (agentGuid != null)
            {
                fields["agentGuid"] = agentGuid;
            }

            using (WebClient client = new WebClient())
            {
                // A null proxy sends the POST straight to Url and ignores any system proxy
                // setting.
                client.Proxy = null;
                byte[] reply = client.UploadValues(Url, fields);

                XmlDocument doc = new XmlDocument();
                // The reply is read as UTF-8 whatever its headers say. A reply that is not XML
                // makes LoadXml throw.
                doc.LoadXml(Encoding.UTF8.GetString(reply));
                List<string> results = new List<string>();
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    // Only element children count, so whitespace, text and comments never shift
                    // result indexes. A root with no element children gives an empty array.
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        results.Add(node.InnerText);
                    }
                }
                return results.ToArray();
            }
        }
    }
}
