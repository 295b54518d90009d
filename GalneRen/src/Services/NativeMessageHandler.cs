using GalneRen.Interfaces;
using GalneRen.Models;
using GaltalixCommon.Models;

namespace GalneRen.Services
{
    public class NativeMessageHandler : IMessageHandler<NativeMessageResponse>
    {
        private readonly ISessionManagementService _sessionManagementService;

        public NativeMessageHandler(ISessionManagementService sessionManagementService)
        {
            _sessionManagementService = sessionManagementService;
        }

        public NativeMessageResponse GaltalixId()
        {
            var galtalixId = GalneRen.Models.GaltalixId.GetInstance(new WindowsRegistry()).galtalixId;
            var tempBody = new Dictionary<string, string>
            {
                ["galtalixId"] = galtalixId
            };
            return new NativeMessageResponse(NativeMessageType.galtalixId, NativeMessageStatus.success, "galtalixId is retrieved successfully", tempBody);
        }

        public NativeMessageResponse Login(string jwt,
            string environment, string domain, int clientProcessId)
        {
            var (status, errorMessage) = _sessionManagementService.HandleLogin(jwt, environment, domain, clientProcessId);
            if (status == 202 || status == 200)
            {
                return new NativeMessageResponse(NativeMessageType.login, NativeMessageStatus.success, errorMessage);
            }
            else
            {
                return new NativeMessageResponse(NativeMessageType.login, NativeMessageStatus.failure, errorMessage);
            }
        }

        public NativeMessageResponse Ping(string userId)
        {
            var (status, errorMessage) = _sessionManagementService.HandlePing(userId);
            if (status == 202 || status == 200)
            {
                return new NativeMessageResponse(NativeMessageType.ping, NativeMessageStatus.success, errorMessage);
            }
            else
            {
                return new NativeMessageResponse(NativeMessageType.ping, NativeMessageStatus.failure, errorMessage);
            }
        }

        public NativeMessageResponse Logout(string userId)
        {
            var (status, errorMessage) = _sessionManagementService.HandleLogout(userId);
            if (status == 200)
            {
                return new NativeMessageResponse(NativeMessageType.logout, NativeMessageStatus.success, errorMessage);
            }
            else
            {
                return new NativeMessageResponse(NativeMessageType.logout, NativeMessageStatus.failure, errorMessage);
            }
        }

        public NativeMessageResponse Version()
        {
            Dictionary<string, string> tempBody = new Dictionary<string, string>
            {
                ["version"] = GaltalixCommon.Models.Version.GetInstance().galtalixVersion
            };
            return new NativeMessageResponse(NativeMessageType.version, NativeMessageStatus.success, "Version retrieved successfully", tempBody);
        }
    }
}
