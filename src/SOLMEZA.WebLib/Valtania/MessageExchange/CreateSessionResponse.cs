/*
 * Holds the create-session reply: the three ids are GUIDs in hyphenated "D" form, and
 * agent_notifier_token is whatever object the notifier returned, serialized as-is by JsonConvert.
 */
using Newtonsoft.Json;

namespace Valtania.MessageExchange
{
    public class CreateSessionResponse
    {
        public CreateSessionResponse()
        {
        }

        [JsonProperty(PropertyName = "session_id")]
        public string SessionId { get; set; }

        [JsonProperty(PropertyName = "organizer_mailbox_id")]
        public string OrganizerId { get; set; }

        [JsonProperty(PropertyName = "peer_mailbox_id")]
        public string PeerId { get; set; }

        [JsonProperty(PropertyName = "agent_notifier_token")]
        public object AgentNotifierToken { get; set; }
    }
}
