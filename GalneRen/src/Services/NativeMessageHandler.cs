/*
 * Turns native-messaging requests into NativeMessageResponse objects, each tagged with its message
 * type and a success or failure status. Login, ping and logout pass their arguments to the
 * injected session management service. They map its numeric status code to that status and pass
 * its message text through unchanged. The id and version requests instead build a one-entry body
 * from process-wide shared instances and always report success.
 */
using GalneRen.Interfaces;
using GalneRen.Models;
using GaltalixCommon.Models;

namespace GalneRen.Services
{
    public class NativeMessageHandler : IMessageHandler<NativeMessageResponse>
    {
        private readonly ISessionManagementService _sessionManagementService;

        /// <summary>
        /// The session service is the only state held here, so the handler keeps nothing between
        /// calls.
        /// </summary>
        public NativeMessageHandler(ISessionManagementService sessionManagementService)
        {
            _sessionManagementService = sessionManagementService;
        }

        public NativeMessageResponse GaltalixId()
        {
            // The id comes from a shared instance built over a WindowsRegistry object, and only
            // its galtalixId field goes into the body, under the key galtalixId.
            var galtalixId = GalneRen.Models.GaltalixId.GetInstance(new WindowsRegistry()).galtalixId;
            var body = new Dictionary<string, string>
            {
                ["galtalixId"] = galtalixId
            };
            return new NativeMessageResponse(NativeMessageType.galtalixId, NativeMessageStatus.success, "galtalixId is retrieved successfully", body);
        }

        public NativeMessageResponse Login(string jwt,
            string environment, string domain, int clientProcessId)
        {
            var (status, responseMessage) = _sessionManagementService.HandleLogin(jwt, environment, domain, clientProcessId);
            // Both 200 and 202 count as success; any other code, such as 400 or 500, becomes
            // failure with the service's own message.
            if (status == 202 || status == 200)
            {
                return new NativeMessageResponse(NativeMessageType.login, NativeMessageStatus.success, responseMessage);
            }
            else
            {
                return new NativeMessageResponse(NativeMessageType.login, NativeMessageStatus.failure, responseMessage);
            }
        }

        public NativeMessageResponse Ping(string userId)
        {
            var (status, responseMessage) = _sessionManagementService.HandlePing(userId);
            if (status == 202 || status == 200)
            {
                return new NativeMessageResponse(NativeMessageType.ping, NativeMessageStatus.success, responseMessage);
            }
            else
            {
                return new NativeMessageResponse(NativeMessageType.ping, NativeMessageStatus.failure, responseMessage);
            }
        }

        public NativeMessageResponse Logout(string userId)
        {
            var (status, responseMessage) = _sessionManagementService.HandleLogout(userId);
            // Unlike login and ping, logout accepts only 200, so a 202 from the service is
            // reported as failure.
            if (status == 200)
            {
                return new NativeMessageResponse(NativeMessageType.logout, NativeMessageStatus.success, responseMessage);
            }
            else
            {
                return new NativeMessageResponse(NativeMessageType.logout, NativeMessageStatus.failure, responseMessage);
            }
        }

        public NativeMessageResponse Version()
        {
            Dictionary<string, string> body = new Dictionary<string, string>
            {
                ["version"] = GaltalixCommon.Models.Version.GetInstance().galtalixVersion
            };
            return new NativeMessageResponse(NativeMessageType.version, NativeMessageStatus.success, "Version retrieved successfully", body);
        }
    }
}
