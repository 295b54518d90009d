/*
 * Drives the GaltalixBrowser helper executable end to end: each test starts it as a separate
 * process and checks its exit and its printed or logged output. The auth tests first register a
 * per-user pipe server in Session and then exchange pipe messages with the helper. They point it
 * at the WebAppServer fixture, whose delayed page lets a PING catch the load in progress as
 * ACCEPTED. The argument tests check that bad command lines end the run, or a subprocess is handed
 * to the self host, before CEF initializes. Each finally block stops the process and, where a
 * session was opened, cleans it up.
 */
using System.Diagnostics;
using GalneRen.Services;
using GaltalixCommon.Models;
using Xunit;

namespace Galtalix.Tests;

public class GaltalixBrowserTests : IClassFixture<WebAppServer>
{
    private readonly WebAppServer webApp;

    public GaltalixBrowserTests(WebAppServer webApp) => this.webApp = webApp;

    private Process StartHelper(string userId)
    {
        // Each test uses a fresh Guid as the user id, so this TryAdd does not collide with another
        // test's entry.
        Session.UserIdToPipe.TryAdd(userId, PipeServerMessageService.StartPipeServer(userId));
        return Programs.Start("GaltalixBrowser", new[] { userId }, new Dictionary<string, string>
        {
            ["SSL_CERT_FILE"] = webApp.Certificate,
            ["GaltalixBrowser__ConsoleLogging"] = "true"
        });
    }

    /// <summary>
    /// Yields null when no response comes back; the domain is only passed for AUTH.
    /// </summary>
    private static PipeMessageResponseStatus? Send(PipeMessageType type, string userId, string domain = null) =>
        PipeServerMessageService.SendAndReceiveMessage(new PipeMessageRequest(type, userId, "jwt", "galtalix.test", domain, "1.0.0"))?.status;

    /// <summary>
    /// Pings every 250 ms, at most 40 times (about 10 s), while the answer stays ACCEPTED. With the
    /// two-second page delay, roughly eight pings pass before SUCCESS. The method returns the first
    /// other status, null included, or ACCEPTED if the load never settles.
    /// </summary>
    private static PipeMessageResponseStatus? PingWhileLoading(string userId)
    {
        PipeMessageResponseStatus? status = PipeMessageResponseStatus.ACCEPTED;
        for (int i = 0; i < 40 && status == PipeMessageResponseStatus.ACCEPTED; i++)
        {
            Thread.Sleep(250);
            status = Send(PipeMessageType.PING, userId);
        }
        return status;
    }

    [Fact]
    public void AuthOpensTheWebAppAndLogoutDisconnectsItAndEndsTheHelper()
    {
        string userId = Guid.NewGuid().ToString();
        var helper = StartHelper(userId);
        try
        {
            Assert.Equal(PipeMessageResponseStatus.SUCCESS, Send(PipeMessageType.AUTH, userId, webApp.Domain));
            Assert.Equal(PipeMessageResponseStatus.ACCEPTED, Send(PipeMessageType.PING, userId));
            Assert.Equal(PipeMessageResponseStatus.SUCCESS, PingWhileLoading(userId));

            Assert.Equal(PipeMessageResponseStatus.SUCCESS, Send(PipeMessageType.LOGOUT, userId));
            // LOGOUT alone must make the helper exit within 30 s.
            Assert.True(helper.WaitForExit(30000));
            string consoleLog = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "logs\\GaltalixBrowser-" + userId + "-console.log"));
            Assert.Contains("Auth data set for user " + userId, consoleLog);
            Assert.Contains("WebRTC SDK disconnected for user " + userId, consoleLog);
        }
        finally
        {
            Programs.Stop(helper);
            Session.CleanUpUserSession(userId);
        }
    }

    [Fact]
    public void PingFailsWhenTheWebAppCannotBeFetched()
    {
        string userId = Guid.NewGuid().ToString();
        var helper = StartHelper(userId);
        try
        {
            // AUTH still succeeds here; the failed fetch shows only when the load ends.
            Assert.Equal(PipeMessageResponseStatus.SUCCESS, Send(PipeMessageType.AUTH, userId, "127.0.0.1:1"));
            Assert.Equal(PipeMessageResponseStatus.FAILURE, PingWhileLoading(userId));
        }
        finally
        {
            Programs.Stop(helper);
            Session.CleanUpUserSession(userId);
        }
    }

    [Fact]
    public void ASubprocessWithValidArgumentsIsHandedToSelfHost()
    {
        var subprocess = Programs.Start("GaltalixBrowser", new[] { "--type=renderer", "--lang=en-US", "--device-scale-factor=1.25" });
        try
        {
            // Reading all output before WaitForExit keeps a full output pipe from blocking the
            // child.
            string output = subprocess.StandardOutput.ReadToEnd();
            Assert.True(subprocess.WaitForExit(10000));
            Assert.Contains("Self host exit code: 0", output);
            Assert.DoesNotContain("Initializing CEF", output);
        }
        finally
        {
            Programs.Stop(subprocess);
        }
    }

    /// <summary>
    /// The second case wraps a Guid-shaped value in extra characters, which must still be rejected.
    /// </summary>
    [Theory]
    [InlineData("Invalid user id", "not-a-user-id")]
    [InlineData("Invalid user id", "x12345678-abcd-abcd-abcd-123456789012y")]
    [InlineData("Invalid Sub Process type", "--type=bogus", "--lang=en-US")]
    [InlineData("Invalid command line argument passed", "--type=renderer", "--gpu-device-id=1;calc")]
    public void BadArgumentsEndTheRunBeforeCefStarts(string error, params string[] arguments)
    {
        var helper = Programs.Start("GaltalixBrowser", arguments);
        try
        {
            string output = helper.StandardOutput.ReadToEnd();
            Assert.True(helper.WaitForExit(10000));
            Assert.Contains(error, output);
            Assert.DoesNotContain("Self host exit code", output);
        }
        finally
        {
            Programs.Stop(helper);
        }
    }
}
