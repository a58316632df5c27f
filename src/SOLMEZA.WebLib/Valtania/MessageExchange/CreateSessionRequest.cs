/*
 * Carries the create-session body: session_key, agent_guid and agent_notifier map from snake_case
 * JSON names, while QueryStringCollection is overwritten by the handler with the URL's query
 * string after deserialization.
 */
using System.Web;
using Newtonsoft.Json;

namespace Valtania.MessageExchange
{
    public class CreateSessionRequest
    {
        public CreateSessionRequest()
        {
        }

        [JsonProperty(PropertyName = "session_key")]
        public string SessionKey { get; set; }

        [JsonProperty(PropertyName = "agent_guid")]
        public string AgentGuid { get; set; }

        [JsonProperty(PropertyName = "agent_notifier")]
        public string AgentNotifier { get; set; }

        public System.Collections.Specialized.NameValueCollection QueryStringCollection { get; set; }
	}
}
