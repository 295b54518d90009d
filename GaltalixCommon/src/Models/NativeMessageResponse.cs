/*
 * Reply to a native message. type and status are written as their enum member names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GaltalixCommon.Models
{
    /// <summary>
    /// Reply to a native message, e.g. {"type":"login","status":"success","message":"…","body":null}.
    /// </summary>
    public class NativeMessageResponse
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public NativeMessageType type { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public NativeMessageStatus status { get; set; }
        public string message { get; set; }
        public Dictionary<string, string> body { get; set; }

        /// <summary>
        /// body is optional. When it is left out, the reply serializes with "body":null.
        /// </summary>
        public NativeMessageResponse(NativeMessageType type, NativeMessageStatus status, string message, Dictionary<string, string> body = null)
        {
            this.type = type;
            this.status = status;
            this.message = message;
            this.body = body;
        }
    }
}
