/*
 * Handles login, ping and logout for a user by keeping shared Session state (user info and one
 * pipe per user) in step with the user's GaltalixBrowser process, which it talks to over that
 * pipe. Login must come first: it records the user and the pipe, launches the helper, then sends
 * AUTH, and ping and logout answer 404 for any user without a pipe. Each handler returns an
 * HTTP-style status code with a message.
 */
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Text;
using GalneRen.Interfaces;
using GalneRen.Models;
using GaltalixCommon.Models;
using GaltalixCommon.Services;
using Newtonsoft.Json.Linq;
using NLog;

namespace GalneRen.Services;

/// <summary>
/// Runs a user's session for both transports: the user's pipe, the GaltalixBrowser process on the
/// other end of it, and the usage metrics posted once per user.
/// </summary>
public class SessionManagementService : ISessionManagementService
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public (int statusCode, string message) HandleLogin(string jwt, string environment, string domain, int clientProcessId)
    {
        // Only the token's payload is read here; a null result means a missing, malformed or
        // user-less token and becomes 401 before any session state is touched.
        UserInfo? userInfo = ReadUserInfo(jwt, environment);
        if (userInfo == null)
        {
            return (401, "Failed to login, Unauthorized");
        }
        string userId = userInfo.userId;
        // A renewed login of the same user keeps what the session already did for the user.
        userInfo = Session.UserInfo.AddOrUpdate(userId, userInfo, (_, known) =>
        {
            // The fresh token's name, org, expiry and environment replace the old ones; only the
            // metrics flag is carried over from the known entry.
            userInfo.postedMetrics = known.postedMetrics;
            return userInfo;
        });

        // A repeated login reuses the existing pipe, and only the first one starts a server. If
        // the start fails, the user info recorded above stays in place.
        if (!Session.UserIdToPipe.ContainsKey(userId))
        {
            PipeServerReaderWriter? pipeServerReaderWriter = PipeServerMessageService.StartPipeServer(userId);
            if (pipeServerReaderWriter == null)
            {
                return (500, "Failed to login, Internal server error");
            }
            Session.UserIdToPipe.TryAdd(userId, pipeServerReaderWriter);
        }

        try
        {
            // If the launch fails, the session is cleaned up, so the next login starts the pipe
            // and the helper again.
            GaltalixBrowserProcess.LaunchIfNotExists(userId, environment, domain, clientProcessId);
        }
        catch (Exception e)
        {
            logger.Error($"Failed to launch GaltalixBrowser for user {userId}, facing exception {e}");
            Session.CleanUpUserSession(userId);
            return (500, "Failed to login, Internal server error");
        }

        // Any status other than SUCCESS gives 500, and so does a null reply. In that case metrics
        // are not posted.
        PipeMessageResponse? response = PipeServerMessageService.SendAndReceiveMessage(new PipeMessageRequest(PipeMessageType.AUTH, userId, jwt,
            environment, domain, GaltalixCommon.Models.Version.GetInstance().galtalixVersion));
        if (response?.status != PipeMessageResponseStatus.SUCCESS)
        {
            return (500, "Failed to login, Internal server error");
        }

        // 202 rather than 200, because the login continues in the helper; while it does, ping
        // reports ACCEPTED.
        PostMetricsOnce(userInfo, jwt, environment);
        return (202, "Login request accepted");
    }

    public (int statusCode, string message) HandlePing(string userId)
    {
        if (!Session.UserIdToPipe.ContainsKey(userId))
        {
            return (404, "Failed to ping, user session not found");
        }

        PipeMessageResponse? response = PipeServerMessageService.SendAndReceiveMessage(new PipeMessageRequest(PipeMessageType.PING, userId));
        // A null reply has no status and falls to the default branch.
        switch (response?.status)
        {
            case PipeMessageResponseStatus.SUCCESS:
                return (200, "Ping successful");
            case PipeMessageResponseStatus.ACCEPTED:
                return (202, "Ping accepted, login is in progress");
            case PipeMessageResponseStatus.EXIT:
                // The helper is ending itself; the next login starts a new one.
                Session.CleanUpUserSession(userId);
                return (500, "Failed to ping, GaltalixBrowser is exiting");
            default:
                return (500, "Failed to ping, Internal server error");
        }
    }

    public (int statusCode, string message) HandleLogout(string userId)
    {
        if (!Session.UserIdToPipe.ContainsKey(userId))
        {
            return (404, "Failed to logout, user session not found");
        }

        // The session is cleaned up whatever the reply is. Unlike cleanup after an EXIT ping,
        // logout also drops the user info, so the next login has no earlier entry to carry the
        // metrics flag from.
        PipeMessageResponse? response = PipeServerMessageService.SendAndReceiveMessage(new PipeMessageRequest(PipeMessageType.LOGOUT, userId));
        Session.CleanUpUserSession(userId);
        Session.UserInfo.TryRemove(userId, out _);
        return response?.status == PipeMessageResponseStatus.SUCCESS ? (200, "Logout successful") : (500, "Failed to logout, Internal server error");
    }

    /// <summary>
    /// The user comes from the token's payload (the middle part, base64url JSON); null when the
    /// token is missing, malformed or names no user.
    /// </summary>
    private static UserInfo? ReadUserInfo(string jwt, string environment)
    {
        try
        {
            // A token "a.b.c" gives parts[1] = "b". A token with no dot throws on parts[1], and a
            // payload that is not base64url or not JSON also throws; both are caught below and
            // give null.
            string[] parts = jwt.Split('.');
            JObject payload = JObject.Parse(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])));
            string? userId = (string?)payload["userId"];
            if (string.IsNullOrWhiteSpace(userId))
            {
                logger.Info("Login request received with a token without userId");
                return null;
            }
            // A token without exp gets 0.
            return new UserInfo((string?)payload["userName"], userId, (string?)payload["orgId"], (int?)payload["exp"] ?? 0, environment);
        }
        catch (Exception e)
        {
            logger.Info($"Login request received with a malformed token: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Posts the usage metrics in the background, so the login reply does not wait for it; a failed
    /// post is tried again at the next login.
    /// </summary>
    private static void PostMetricsOnce(UserInfo userInfo, string jwt, string environment)
    {
        if (userInfo.postedMetrics)
        {
            return;
        }
        // The flag is set before the post starts, so a login arriving while the post is still
        // running does not start a second one.
        userInfo.postedMetrics = true;
        Task.Run(async () =>
        {
            try
            {
                using HttpClient httpClient = HttpClientService.CreateHttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
                // ApiPost's result becomes the flag. A false result, or an exception in the catch
                // below, clears it, so the next login tries again.
                userInfo.postedMetrics = await HttpClientService.ApiPost(httpClient, $"https://api.{environment}/{HttpClientService.NEWRELIC_INSIGHTS_API}",
                    NewRelicInsights.GetRequestBody());
            }
            catch (Exception e)
            {
                userInfo.postedMetrics = false;
                logger.Error($"Failed to post usage metrics, facing exception {e}");
            }
        });
    }
}
