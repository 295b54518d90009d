using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GaltalixCommon.Models
{
    /// <summary>
    /// Message from the browser extension, relayed by CalbeRio, e.g.
    /// {"type":"login","body":{"userId":"…","jwt":"…"}}. The type travels by its lower-case name.
    /// </summary>
    public class NativeMessageRequest
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public NativeMessageType type { get; set; }
        public Dictionary<string, string> body { get; set; }

        public NativeMessageRequest(NativeMessageType type, Dictionary<string, string> body)
        {
            this.type = type;
            this.body = body;
        }
    }
}
