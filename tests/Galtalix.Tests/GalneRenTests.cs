/*
 * Exercises GalneRen without a real browser. The native and HTTP handlers run against fake helpers
 * that answer on the per-user named pipe. The native-message dispatcher runs against a recording
 * handler. The controller, netstat parsing and OS naming run against fixed inputs. Sessions live
 * in the static Session.UserIdToPipe, shared by every test, so each test uses a fresh GUID as both
 * user id and pipe name to stay apart from the others.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using GalneRen.Controllers;
using GalneRen.Interfaces;
using GalneRen.Services;
using GaltalixCommon.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Galtalix.Tests;

public class GalneRenTests
{
    /// <summary>
    /// Each handler gets its own SessionManagementService, but the pipes they use come from the
    /// static session map.
    /// </summary>
    private readonly NativeMessageHandler nativeHandler = new NativeMessageHandler(new SessionManagementService());
    private readonly GalneRen.Services.HttpMessageHandler httpHandler = new GalneRen.Services.HttpMessageHandler(new SessionManagementService());

    /// <summary>
    /// Token builds a three-part dotted token. Its middle part is the payload in base64url: padding
    /// is trimmed and '+' and '/' become '-' and '_'. The other two parts are fixed text.
    /// </summary>
    private static string Token(string payload) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    /// <summary>
    /// Sets up the user's pipe as HandleLogin does, and answers on it as GaltalixBrowser does, with
    /// the given status.
    /// </summary>
    private static Task<PipeMessageRequest> StartSession(string userId, PipeMessageResponseStatus status)
    {
        // The pipe server is registered under the user id before the helper connects, so a handler
        // finds the session at once.
        Session.UserIdToPipe.TryAdd(userId, PipeServerMessageService.StartPipeServer(userId));
        return Task.Run(() =>
        {
            using var client = new NamedPipeClientStream(userId);
            client.Connect(5000);
            var reader = new StreamReader(client);
            // The helper reads exactly one request line, answers it with the given status, and
            // hands the request back so the test can see which message was sent.
            var request = JsonSerializer.Deserialize<PipeMessageRequest>(reader.ReadLine());
            var writer = new StreamWriter(client);
            // The reply echoes the request's messageType, as a matching answer must.
            writer.WriteLine(JsonSerializer.Serialize(new PipeMessageResponse(request.messageType, status)));
            writer.Flush();
            return request;
        });
    }

    [Theory]
    [InlineData("not-a-token")]
    [InlineData("{\"userName\":\"someone\",\"orgId\":\"o1\"}")]
    public void LoginWithoutAUserInTheTokenIsUnauthorized(string payload)
    {
        // The first case is not a token at all. The second is well formed but its payload has no
        // userId.
        string jwt = payload.StartsWith("{") ? Token(payload) : payload;

        var response = nativeHandler.Login(jwt, "galtalix.test", "localhost", 1);

        Assert.Equal(NativeMessageStatus.failure, response.status);
        Assert.Equal("Failed to login, Unauthorized", response.message);
    }

    [Fact]
    public void PingAndLogoutOfAnUnknownUserAreNotFound()
    {
        string userId = Guid.NewGuid().ToString();

        // The HTTP path reports an unknown user as a 404 object result. The native path reports it
        // as a failure status.
        Assert.Equal(404, ((ObjectResult)httpHandler.Ping(userId)).StatusCode);
        Assert.Equal(404, ((ObjectResult)httpHandler.Logout(userId)).StatusCode);
        Assert.Equal(NativeMessageStatus.failure, nativeHandler.Ping(userId).status);
        Assert.Equal(NativeMessageStatus.failure, nativeHandler.Logout(userId).status);
    }

    /// <summary>
    /// The helper's status maps to an HTTP code. SUCCESS gives 200, ACCEPTED 202, FAILURE 500 with
    /// the session kept, and EXIT 500 with the session dropped.
    /// </summary>
    [Theory]
    [InlineData(PipeMessageResponseStatus.SUCCESS, 200, true)]
    [InlineData(PipeMessageResponseStatus.ACCEPTED, 202, true)]
    [InlineData(PipeMessageResponseStatus.FAILURE, 500, true)]
    [InlineData(PipeMessageResponseStatus.EXIT, 500, false)]
    public async Task PingMapsTheHelpersAnswer(PipeMessageResponseStatus answer, int statusCode, bool sessionKept)
    {
        string userId = Guid.NewGuid().ToString();
        // The helper starts before Ping so that someone is on the other end of the pipe when Ping
        // sends.
        var helper = StartSession(userId, answer);

        var result = (ObjectResult)httpHandler.Ping(userId);

        Assert.Equal(PipeMessageType.PING, (await helper).messageType);
        Assert.Equal(statusCode, result.StatusCode);
        // Only EXIT removes the user from the session map.
        Assert.Equal(sessionKept, Session.UserIdToPipe.ContainsKey(userId));
    }

    [Fact]
    public async Task RequestsForOneUserTakeTurnsOnItsPipe()
    {
        string userId = Guid.NewGuid().ToString();
        Session.UserIdToPipe.TryAdd(userId, PipeServerMessageService.StartPipeServer(userId));
        bool overlapped = false;
        // The helper answers two requests. After taking each one, it starts reading the next and
        // waits 1 s before answering; a line arriving in that second would mean two requests were
        // in flight at once.
        var helper = Task.Run(async () =>
        {
            using var client = new NamedPipeClientStream(".", userId, PipeDirection.InOut, PipeOptions.Asynchronous);
            client.Connect(5000);
            var reader = new StreamReader(client);
            var writer = new StreamWriter(client) { AutoFlush = true };
            var next = reader.ReadLineAsync();
            for (int i = 0; i < 2; i++)
            {
                var request = JsonSerializer.Deserialize<PipeMessageRequest>(await next);
                // No other request may come while this one is unanswered.
                next = reader.ReadLineAsync();
                // WhenAny returns the read task itself only if a line came within the second.
                overlapped |= await Task.WhenAny(next, Task.Delay(1000)) == next;
                writer.WriteLine(JsonSerializer.Serialize(new PipeMessageResponse(request.messageType)));
            }
        });
        try
        {
            // Two sends race on one user's pipe. Each must get the reply to its own type, which
            // holds only if the exchanges take turns.
            var ping = Task.Run(() => PipeServerMessageService.SendAndReceiveMessage(new PipeMessageRequest(PipeMessageType.PING, userId)));
            var logout = Task.Run(() => PipeServerMessageService.SendAndReceiveMessage(new PipeMessageRequest(PipeMessageType.LOGOUT, userId)));

            Assert.Equal(PipeMessageType.PING, (await ping).messageType);
            Assert.Equal(PipeMessageType.LOGOUT, (await logout).messageType);
            await helper;
            Assert.False(overlapped);
        }
        finally
        {
            // This removes the user from the static map so the session does not outlive the test.
            Session.CleanUpUserSession(userId);
        }
    }

    [Fact]
    public async Task LogoutEndsTheSession()
    {
        string userId = Guid.NewGuid().ToString();
        var helper = StartSession(userId, PipeMessageResponseStatus.SUCCESS);

        // The fake helper answers SUCCESS, so the logout succeeds and the session is removed.
        var response = nativeHandler.Logout(userId);

        Assert.Equal(PipeMessageType.LOGOUT, (await helper).messageType);
        Assert.Equal(NativeMessageStatus.success, response.status);
        Assert.False(Session.UserIdToPipe.ContainsKey(userId));
    }

    /// <summary>
    /// RecordingHandler logs each call as "type(arguments)", in call order, and always answers
    /// success. The dispatcher's routing can then be read back from Calls.
    /// </summary>
    private class RecordingHandler : IMessageHandler<NativeMessageResponse>
    {
        public readonly List<string> Calls = new List<string>();

        private NativeMessageResponse Record(NativeMessageType type, params object[] arguments)
        {
            // Arguments are joined with commas, so login with jwt "t" and process 42 reads
            // "login(t,galtalix.test,localhost,42)".
            Calls.Add(type + "(" + string.Join(",", arguments) + ")");
            return new NativeMessageResponse(type, NativeMessageStatus.success, "");
        }

        public NativeMessageResponse GaltalixId() => Record(NativeMessageType.galtalixId);
        public NativeMessageResponse Login(string jwt, string environment, string domain, int clientProcessId) =>
            Record(NativeMessageType.login, jwt, environment, domain, clientProcessId);
        public NativeMessageResponse Ping(string userId) => Record(NativeMessageType.ping, userId);
        public NativeMessageResponse Logout(string userId) => Record(NativeMessageType.logout, userId);
        public NativeMessageResponse Version() => Record(NativeMessageType.version);
    }

    [Theory]
    [InlineData("galtalixId", "galtalixId()")]
    [InlineData("login", "login(t,galtalix.test,localhost,42)")]
    [InlineData("ping", "ping(u1)")]
    [InlineData("logout", "logout(u1)")]
    [InlineData("version", "version()")]
    public void NativeMessagesGoToTheirHandlerMethod(string type, string call)
    {
        var handler = new RecordingHandler();
        var service = new NativeMessagingService(NullLogger<NativeMessagingService>.Instance, handler);
        // The body carries every field for every type. Each handler picks out only the ones it
        // takes, and processId "42" reaches Login as the number 42.
        var request = JsonSerializer.Deserialize<NativeMessageRequest>(
            """{"type":"TYPE","body":{"userId":"u1","jwt":"t","environment":"galtalix.test","domain":"localhost","processId":"42"}}""".Replace("TYPE", type));

        Assert.Equal(type, service.ProcessMessage(request).type.ToString());
        // Exactly one handler call per message, and no other.
        Assert.Equal(new[] { call }, handler.Calls);
    }

    /// <summary>
    /// Counts Error-level entries. Interlocked keeps the count right if entries come from threads
    /// other than the test's.
    /// </summary>
    private class ErrorCountingLogger : ILogger<NativeMessagingService>
    {
        public int Errors;

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Only errors count; other levels are ignored.
            if (logLevel == LogLevel.Error) Interlocked.Increment(ref Errors);
        }
    }

    [Fact]
    public async Task APipeThatFailsToOpenGivesItsClientSlotBack()
    {
        // On Linux the pipe's access rules cannot be set, so every pipe fails to open here.
        var logger = new ErrorCountingLogger();
        // The recording handler is never reached here, since no pipe opens.
        var service = new NativeMessagingService(logger, new RecordingHandler());

        await service.StartAsync(CancellationToken.None);
        try
        {
            // Ten slots: were they kept, the eleventh try would wait 30 s for one.
            Assert.True(SpinWait.SpinUntil(() => logger.Errors > 10, 5000));
        }
        finally
        {
            // Stopping in finally ends the service's loops even when the wait fails.
            await service.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// This process lookup throws, so the test fails if a rejected login ever gets as far as
    /// looking up the client's process id.
    /// </summary>
    private class NoPidProcess : IGaltalixBrowserProcess
    {
        public int FindRequestPid(string clientAddress, string clientPort) => throw new InvalidOperationException("not reached");
    }

    [Theory]
    [InlineData("", "localhost")]
    [InlineData("{\"environment\":\"galtalix.test\",\"domain\":\"evil.example\"}", "apps.example.com")]
    public void LoginRequestsWithoutABodyOrFromAnotherOriginAreUnauthorized(string body, string origin)
    {
        var context = new DefaultHttpContext();
        context.Request.Headers["Origin"] = "https://" + origin;
        // The token itself holds a userId. Only the missing body or the mismatched domain can
        // cause the rejection.
        context.Request.Headers["Authorization"] = "Bearer " + Token("{\"userId\":\"u1\"}");
        // The first case sends no bytes at all.
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
        var controller = new SessionManagementController(NullLogger<SessionManagementController>.Instance, httpHandler, new NoPidProcess())
        {
            ControllerContext = new ControllerContext { HttpContext = context }
        };

        // Both cases give the same Unauthorized text that the native path uses.
        var result = Assert.IsType<UnauthorizedObjectResult>(controller.Login());
        Assert.Equal("Failed to login, Unauthorized", result.Value);
    }

    /// <summary>
    /// Fixed output in the netstat layout. It has a header, a UDP line on the same local address as
    /// a TCP line, a wrapped executable-name line, and TCP lines for IPv4 and IPv6.
    /// </summary>
    private class FixedNetstat : INetstatService
    {
        public string GetNetStatProcessOutput(string protocol, string address) =>
            "  Proto  Local Address          Foreign Address        State           PID\r\n" +
            "  UDP    127.0.0.1:5555         *:*                                    1111\r\n" +
            " [chrome.exe]\r\n" +
            "  TCP    127.0.0.1:5555         127.0.0.1:443          ESTABLISHED     4242\r\n" +
            "  TCP    [::1]:6666             [::1]:443              ESTABLISHED     5353\r\n";
    }

    [Fact]
    public void TheClientPidIsReadFromTheNetstatLineOfItsAddress()
    {
        var process = new GaltalixBrowserProcess(new FixedNetstat());

        Assert.Equal(4242, process.FindRequestPid("127.0.0.1", "5555"));
        // The IPv6 address is matched in its bracketed form, "[::1]:6666".
        Assert.Equal(5353, process.FindRequestPid("::1", "6666"));
        // A port with no line throws rather than returning a default PID.
        Assert.ThrowsAny<Exception>(() => process.FindRequestPid("127.0.0.1", "7777"));
    }

    /// <summary>
    /// Feeds GetFriendlyOsName a fixed product name and build number. The Galtalix id is unused
    /// here.
    /// </summary>
    private class FixedRegistry : IWindowsRegistry
    {
        private readonly string productName;
        private readonly int buildNumber;

        public FixedRegistry(string productName, int buildNumber)
        {
            this.productName = productName;
            this.buildNumber = buildNumber;
        }

        public string GetGaltalixId() => "";
        public int GetWindowsCurrentBuildNumber() => buildNumber;
        public string GetWindowsProductName() => productName;
    }

    /// <summary>
    /// The build number can override the product name: 22631 with "Windows 10 Pro" is named Windows
    /// 11. An empty name gives "Not found - " plus the build. An unrecognised name gives "Unknown -
    /// " plus the name and build.
    /// </summary>
    [Theory]
    [InlineData("Windows 10 Pro", 22631, "Windows 11")]
    [InlineData("Windows 10 Enterprise", 19045, "Windows 10")]
    [InlineData("Windows Server 2012 R2 Datacenter", 9600, "Windows Server 2012 R2")]
    [InlineData("Windows Server 2019 Standard", 17763, "Windows Server 2019")]
    [InlineData("", 19045, "Not found - 19045")]
    [InlineData("ReactOS 0.4", 3790, "Unknown - ReactOS 0.4 3790")]
    public void FriendlyOsNames(string productName, int buildNumber, string friendlyName)
    {
        Assert.Equal(friendlyName, GaltalixMetricsService.GetFriendlyOsName(new FixedRegistry(productName, buildNumber)));
    }
}
