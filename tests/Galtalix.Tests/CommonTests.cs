/*
 * Checks the shared settings loader, the command-line checks and the native-message JSON names.
 * Load writes the given JSON as settings.json in a new temporary folder and reads it through a
 * Configurations instance. Each settings test therefore sees only its own file.
 */
using System.Text.Json;
using GaltalixBrowser.Services;
using GaltalixCommon.Models;
using GaltalixCommon.Services;
using Xunit;

namespace Galtalix.Tests;

public class CommonTests
{
    /// <summary>
    /// This empty subclass exists only so Load has a Configurations instance to fill.
    /// </summary>
    private class TestConfigurations : Configurations
    {
    }

    private static Configurations Load(string json)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "settings.json"), json);
        var configurations = new TestConfigurations();
        // This reads the file that was just written, by folder and file name.
        configurations.LoadConfigFromFile(folder, "settings.json");
        return configurations;
    }

    [Fact]
    public void SettingsKeepValidValuesAndAppendTheBuiltInOrigins()
    {
        // Origins come as one comma-separated string. Entries are trimmed and empty ones dropped,
        // and every value given here is of the right type and accepted.
        var configurations = Load("""
            {"AllowedOrigins": " https://a.example , ,https://b.example",
             "GaltalixBrowser": {"ConsoleLogging": true, "ConsoleLogLevel": "Verbose", "RefreshIntervalInMinutes": 30},
             "GalneRen": {"CommunicationMode": "EdgeExtension"}, "SumoLogger": {"Enable": true, "LogInterval": 600}}
            """);

        // The configured origins come first, in file order, and the built-in list follows them.
        Assert.Equal(new[] { "https://a.example", "https://b.example" }.Concat(CommonConstants.allowedOriginsList), configurations.AllowedOrigins);
        Assert.True(configurations.GaltalixBrowserConsoleLogs);
        Assert.Equal("Verbose", configurations.GaltalixBrowserConsoleLogLevel);
        Assert.Equal(30, configurations.GaltalixBrowserRefreshInterval);
        Assert.Equal("EdgeExtension", configurations.CommunicationMode);
        Assert.True(configurations.UploadToSumo);
        Assert.Equal(600, configurations.LogInterval);
    }

    [Fact]
    public void InvalidSettingsFallBackToTheirDefaults()
    {
        // Each value here is rejected: a string where a bool belongs, a lower-case level name, a
        // blank mode, and numbers just outside the edges. The first test shows 30 and 600 are
        // accepted, while here 29 and 601 fall back.
        var configurations = Load("""
            {"GaltalixBrowser": {"ConsoleLogging": "yes", "ConsoleLogLevel": "verbose", "RefreshIntervalInMinutes": 29},
             "GalneRen": {"CommunicationMode": " "}, "NetstatOutput": "1", "SumoLogger": {"LogInterval": 601}}
            """);

        // With no AllowedOrigins entry, only the built-in list remains.
        Assert.Equal(CommonConstants.allowedOriginsList, configurations.AllowedOrigins);
        Assert.False(configurations.GaltalixBrowserConsoleLogs);
        Assert.Equal("Default", configurations.GaltalixBrowserConsoleLogLevel);
        // These are the defaults each rejected value falls back to: 240 minutes, a 60 s log
        // interval, the "Default" level, loopback mode, and false for the switches.
        Assert.Equal(240, configurations.GaltalixBrowserRefreshInterval);
        Assert.Equal(CommonConstants.LOOPBACK_MODE, configurations.CommunicationMode);
        Assert.False(configurations.NetstatOutput);
        Assert.False(configurations.UploadToSumo);
        Assert.Equal(60, configurations.LogInterval);
    }

    [Fact]
    public void CommandLineParserReadsSwitchValuesAndChecksThem()
    {
        // The value is taken after the last '=' or ':'; "--a=b=c" yields "c", not "b=c".
        Assert.Equal("c", CommandLineParser.GetArgumentValue("--a=b=c"));
        Assert.Equal("5", CommandLineParser.GetArgumentValue("/prefetch:5"));
        // A switch with no value comes back whole, while a single-dash switch yields null.
        Assert.Equal("--no-sandbox", CommandLineParser.GetArgumentValue("--no-sandbox"));
        Assert.Null(CommandLineParser.GetArgumentValue("-type=renderer"));

        // The user id must have the full 36-character GUID shape. Mixed case passes, but one hex
        // digit short fails.
        Assert.True(CommandLineParser.IsValidUserId("12345678-abcd-ABCD-abcd-123456789012"));
        Assert.False(CommandLineParser.IsValidUserId("12345678-abcd-abcd-abcd-12345678901"));

        // Letters, digits, underscores and dots pass. A ';' fails, so one argument cannot carry a
        // second command.
        Assert.True(CommandLineParser.IsSanitizedInput("angle_1"));
        Assert.True(CommandLineParser.IsSanitizedInput("1.5"));
        Assert.False(CommandLineParser.IsSanitizedInput("a;calc"));

        // Subprocess types are matched case-sensitively, so "Renderer" is rejected.
        Assert.True(CommandLineParser.IsValidSubProcessType("gpu-process"));
        Assert.False(CommandLineParser.IsValidSubProcessType("Renderer"));
    }

    [Fact]
    public void NativeMessagesTravelWithLowerCaseNames()
    {
        // The enum is read from its lower-case member name, as the extension sends it.
        var request = JsonSerializer.Deserialize<NativeMessageRequest>("""{"type":"login","body":{"userId":"u1","jwt":"t"}}""");
        Assert.Equal(NativeMessageType.login, request.type);
        Assert.Equal("u1", request.body["userId"]);

        // The property order is type, status, message, body, and a missing body is still written,
        // as null.
        string reply = JsonSerializer.Serialize(new NativeMessageResponse(NativeMessageType.login, NativeMessageStatus.success, "ok"));
        Assert.Equal("""{"type":"login","status":"success","message":"ok","body":null}""", reply);
    }
}
