using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Wms message, the JSON object {"trans_id": ..., "payload": ...}.
    /// </summary>
    public class WmsMsg
    {
        [JsonPropertyName("trans_id")]
        public string TransId { get; set; }

        [JsonPropertyName("payload")]
        public string Payload { get; set; }

        /// <summary>
        /// Returns null for the JSON null; bad JSON throws JsonException.
        /// </summary>
        public static WmsMsg Deserialize(string json)
        {
            return JsonSerializer.Deserialize<WmsMsg>(json);
        }

        public string Serialize()
        {
            return JsonSerializer.Serialize(this);
        }

        public string GetTransId()
        {
            return TransId;
        }
    }
}
