/*
 * Runs the CalbeRio relay end to end. The test plays the browser on CalbeRio's standard input and
 * output, using length-prefixed frames. It also plays the service on the native-messaging named
 * pipe, with one JSON line per message. It checks that version, login and logout replies pass back
 * unchanged, and that CalbeRio exits once logout is answered.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using GaltalixCommon.Models;
using Xunit;

namespace Galtalix.Tests;

public class CalbeRioTests
{
    /// <summary>
    /// Writes the frame in two parts, with a pause between them, when split is set.
    /// </summary>
    private static void WriteFrame(Stream stream, string json, bool split = false)
    {
        byte[] message = Encoding.UTF8.GetBytes(json);
        // The frame is a 4-byte length from BitConverter, in machine byte order, followed by the
        // UTF-8 bytes. For example, the 28-byte version message becomes a 32-byte frame.
        byte[] frame = BitConverter.GetBytes(message.Length).Concat(message).ToArray();
        // When split is off, first is 0 and the last Write sends the whole frame. When split is
        // on, a 32-byte frame goes out as 16 bytes, a pause, then the other 16.
        int first = split ? frame.Length / 2 : 0;
        if (split)
        {
            stream.Write(frame, 0, first);
            stream.Flush();
            // The pause makes the reader see a partial frame, which it must hold until the rest
            // arrives.
            Thread.Sleep(300);
        }
        stream.Write(frame, first, frame.Length - first);
        stream.Flush();
    }

    private static string ReadFrame(Stream stream)
    {
        byte[] length = new byte[4];
        stream.ReadExactly(length);
        // The length prefix says exactly how many message bytes to read next. ReadExactly throws
        // if the stream ends first.
        byte[] message = new byte[BitConverter.ToInt32(length)];
        stream.ReadExactly(message);
        return Encoding.UTF8.GetString(message);
    }

    [Fact]
    public async Task RelaysEachFramedMessageAddsItsPidToLoginAndExitsAfterLogout()
    {
        // The single-instance pipe server is created before CalbeRio starts, so CalbeRio's client
        // has a server to reach.
        using var pipe = new NamedPipeServerStream(CommonConstants.NATIVE_MESSAGING_PIPE_NAME, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var calbeRio = Programs.Start("CalbeRio", Array.Empty<string>(), redirectInput: true);
        try
        {
            Stream stdin = calbeRio.StandardInput.BaseStream, stdout = calbeRio.StandardOutput.BaseStream;
            WriteFrame(stdin, """{"type":"version","body":{}}""");
            // The 30 s bound makes a connection that never comes fail the test instead of hanging
            // it.
            await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var reader = new StreamReader(pipe);
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            Assert.Equal("""{"type":"version","body":{}}""", await reader.ReadLineAsync());
            await writer.WriteLineAsync("""{"type":"version","status":"success","message":"v","body":{"version":"1.0.0"}}""");
            Assert.Equal("""{"type":"version","status":"success","message":"v","body":{"version":"1.0.0"}}""", ReadFrame(stdout));

            // The login frame arrives in two writes, to check that CalbeRio reassembles a frame
            // before relaying it.
            WriteFrame(stdin, """{"type":"login","body":{"userId":"u1","jwt":"t","environment":"galtalix.test","domain":"localhost"}}""", split: true);

            var login = JsonSerializer.Deserialize<NativeMessageRequest>(await reader.ReadLineAsync());
            Assert.Equal(NativeMessageType.login, login.type);
            // CalbeRio adds its own process id to the login body as "processId"; the other
            // messages are relayed as written.
            Assert.Equal(calbeRio.Id.ToString(), login.body["processId"]);
            await writer.WriteLineAsync("""{"type":"login","status":"success","message":"accepted","body":null}""");
            Assert.Equal("""{"type":"login","status":"success","message":"accepted","body":null}""", ReadFrame(stdout));

            WriteFrame(stdin, """{"type":"logout","body":{"userId":"u1"}}""");
            Assert.Equal("""{"type":"logout","body":{"userId":"u1"}}""", await reader.ReadLineAsync());
            await writer.WriteLineAsync("""{"type":"logout","status":"success","message":"done","body":null}""");
            Assert.Equal("""{"type":"logout","status":"success","message":"done","body":null}""", ReadFrame(stdout));
            // CalbeRio exits on its own after relaying the logout reply. Waiting up to 10 s proves
            // it does.
            Assert.True(calbeRio.WaitForExit(10000));
        }
        finally
        {
            // Stop runs even when an assertion fails, so no CalbeRio process outlives the test.
            Programs.Stop(calbeRio);
        }
    }
}
