namespace GaltalixCommon.Models
{
    /// <summary>
    /// Request sent by GalneRen to the user's GaltalixBrowser over the user's pipe, one JSON line
    /// per message. Only AUTH carries the token, environment, domain and version. The public
    /// setters allow serializers to populate it.
    /// </summary>
    public class PipeMessageRequest
    {
        public PipeMessageType messageType { get; set; }
        public string userId { get; set; }
        public string jwt { get; set; }
        public string environment { get; set; }
        public string domain { get; set; }
        public string galtalixVersion { get; set; }

        public PipeMessageRequest(PipeMessageType messageType, string userId, string jwt = null, string environment = null, string domain = null, string galtalixVersion = null)
        {
            this.messageType = messageType;
            this.userId = userId;
            this.jwt = jwt;
            this.environment = environment;
            this.domain = domain;
            this.galtalixVersion = galtalixVersion;
        }
    }
}
