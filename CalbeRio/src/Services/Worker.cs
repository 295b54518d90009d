/*
 * Relays messages between stdin/stdout and a local named-pipe server. ExecuteAsync loops:
 * ReadFromStdInAsync takes one length-prefixed UTF-8 JSON message, HandlePipeMessageAsync sends it
 * as one text line over a pipe connection opened on first use and kept for later messages, and
 * WriteToStdOutAsync returns the pipe's reply line with the same framing. The static userId, taken
 * from the first request whose body carries one, is pushed into the NLog scope at the start of
 * each method. The loop ends on a logout, end of stdin, a timeout or an error, and every such path
 * reaches ShutdownGracefullyAsync, which disposes the streams and exits the process.
 */
using GaltalixCommon.Models;
using GaltalixCommon.Services;
using CalbeRio.Exceptions;
using CalbeRio.Interfaces;
using Microsoft.Extensions.Hosting;
using NLog;
using SumoLogger;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace CalbeRio.Services
{
    public class Worker : BackgroundService
    {
        // logger
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        // dependency
        private readonly IIOStreams _ioStreams;
        private readonly INamedPipeClientFactory _pipeFactory;

        // owned resources to dispose properly
        private NamedPipeClientStream? _pipeClient;
        /// <summary>
        /// Created only after the pipe connects and reused for every later request, so all messages
        /// and replies share one pipe connection.
        /// </summary>
        private StreamReader? _pipeReader;
        private StreamWriter? _pipeWriter;
        /// <summary>
        /// Static, so the user id is captured from the first request that carries one only, even if
        /// another Worker were created.
        /// </summary>
        private static bool firstTime = true;
        private readonly bool _uploadToSumo;


        // constants
        private const int STDIN_READ_TIMEOUT_SECONDS = 60;
        /// <summary>
        /// A 30 s limit shared by the pipe connect, each line write and each line read; stdin reads
        /// use their own 60 s limit.
        /// </summary>
        private const int PIPE_CONNECT_TIMEOUT_MS = 30_000;
        private const string USER_ID_KEY = "userId";
        /// <summary>
        /// Stays empty until a request body carries userId, so log lines before that carry an empty
        /// userId property.
        /// </summary>
        private static string userId = string.Empty;
        public Worker(IIOStreams ioStreams, INamedPipeClientFactory pipeFactory)
        {
            _ioStreams = ioStreams;
            _pipeFactory = pipeFactory;
            _uploadToSumo = Configurations.GetInstance().UploadToSumo;
        }

        /// <summary>
        /// Each iteration reads one request and writes its reply before reading the next, so
        /// replies keep the order of requests.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    string message = await ReadFromStdInAsync();
                    if (!string.IsNullOrEmpty(message))
                    {
                        // exitAfterResponse is true only for a logout that got through the pipe,
                        // and that logout reply is still written before the loop stops.
                        var (responseMessage, exitAfterResponse) = await HandlePipeMessageAsync(message);
                        await WriteToStdOutAsync(responseMessage);
                        if (exitAfterResponse)
                        {
                            break;
                        }
                    }
                }
            }
            catch (ExtensionClosedException ex)
            {
                ScopeContext.PushProperty(USER_ID_KEY, userId);
                _logger.Info(ex.Message);
            }
            catch (Exception ex)
            {
                // Timeouts from stdin or the pipe land here; for example, no new stdin message for
                // 60 s ends the process through the finally block.
                ScopeContext.PushProperty(USER_ID_KEY, userId);
                _logger.Error(ex, "Error processing message.");
            }
            finally
            {
                await ShutdownGracefullyAsync();
            }
        }

        // Reads a message with a 4-byte length prefix from stdin.
        private async Task<string> ReadFromStdInAsync()
        {
            ScopeContext.PushProperty(USER_ID_KEY, userId);
            _logger.Debug("Reading message from stdin");
            // Read the 4-byte length
            byte[] lengthBuffer = new byte[4];
            // Reads on until all 4 bytes have arrived; fewer come back only at the end of input.
            var lengthReadTask = _ioStreams.Stdin.ReadAtLeastAsync(lengthBuffer, 4, throwOnEndOfStream: false).AsTask();
            // With throwOnEndOfStream false, a short count at end of input is returned instead of
            // an exception; racing against a 60 s Delay bounds the wait for the next message.
            if (await Task.WhenAny(lengthReadTask, Task.Delay(TimeSpan.FromSeconds(STDIN_READ_TIMEOUT_SECONDS))) != lengthReadTask)
            {
                throw new TimeoutException("Reading message length from stdin timed out.");
            }
            // 0 bytes means stdin ended cleanly between messages; 1 to 3 bytes means it ended
            // inside a length prefix.
            int bytesRead = await lengthReadTask;
            // client close the connection
            if (bytesRead == 0)
            {
                throw new ExtensionClosedException();
            }
            // received incorrect bytes length which might indicate corrupted data
            if (bytesRead < 4)
            {
                throw new IOException($"Failed to read message length from stdin. Bytes Read = {bytesRead}");
            }

            // The prefix is decoded in the machine's byte order; on little-endian hardware the
            // bytes 10 00 00 00 give a length of 16.
            int messageLength = BitConverter.ToInt32(lengthBuffer, 0);
            _logger.Debug("Expected message length: {messageLength}", messageLength);
            // received unexpected message length which is likely error
            if (messageLength <= 0 || messageLength > 1_000_000) // limit 1MB
            {
                // A prefix with the high bit set decodes as negative and is rejected along with
                // zero and anything above 1,000,000 bytes.
                throw new IOException($"Invalid message length: {messageLength}");
            }

            // Read the JSON message
            byte[] messageBuffer = new byte[messageLength];
            // A large message arrives in several chunks, so this reads on until the whole length is in.
            var messageReadTask = _ioStreams.Stdin.ReadAtLeastAsync(messageBuffer, messageLength, throwOnEndOfStream: false).AsTask();
            if (await Task.WhenAny(messageReadTask, Task.Delay(TimeSpan.FromSeconds(STDIN_READ_TIMEOUT_SECONDS))) != messageReadTask)
            {
                throw new TimeoutException("Reading JSON message from stdin timed out.");
            }
            // The whole body shares one fresh 60 s window, however many chunks it arrives in;
            // fewer bytes than messageLength means stdin ended mid-message.
            bytesRead = await messageReadTask;
            // received incomplete bytes which might indicate error
            if (bytesRead < messageLength)
            {
                throw new IOException("Incomplete JSON message received from stdin.");
            }

            // Invalid UTF-8 sequences are replaced rather than rejected, so a malformed body still
            // reaches the JSON parser.
            return Encoding.UTF8.GetString(messageBuffer);
        }

        // Writes a message with a 4-byte length prefix to stdout.
        private async Task WriteToStdOutAsync(string jsonMessage)
        {
            ScopeContext.PushProperty(USER_ID_KEY, userId);
            _logger.Debug("Writing message to stdout");
            // The prefix counts encoded bytes, not characters: "é" is one char but 2 bytes, so it
            // is sent with length 2.
            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonMessage);
            // This uses the same machine byte order as ReadFromStdInAsync, so a 300-byte reply
            // goes out as 2C 01 00 00 on little-endian hardware; an empty reply is a zero length
            // with no body.
            byte[] lengthBytes = BitConverter.GetBytes(jsonBytes.Length);

            await _ioStreams.Stdout.WriteAsync(lengthBytes, 0, lengthBytes.Length);
            await _ioStreams.Stdout.WriteAsync(jsonBytes, 0, jsonBytes.Length);
            await _ioStreams.Stdout.FlushAsync();
        }

        // Handles sending messages over the named pipe.
        private async Task<(string, bool)> HandlePipeMessageAsync(string message)
        {
            ScopeContext.PushProperty(USER_ID_KEY, userId);
            _logger.Debug("Handling message with pipe server");
            // Stays empty for a null deserialization result or when the pipe drops, and that empty
            // string is what ExecuteAsync writes back.
            string responseMessage = string.Empty;

            try
            {
                // Runs before parsing, so even an unparseable message first opens the pipe; a
                // connect that does not finish within 30 s throws TimeoutException.
                await ConnectToPipeServer();
                // Malformed JSON throws JsonException, which neither catch below handles, so it
                // ends the loop in ExecuteAsync.
                var deserializedRequest = JsonSerializer.Deserialize<NativeMessageRequest>(message);
                // The JSON literal null deserializes to null: nothing is sent on the pipe and an
                // empty reply is returned.
                if (deserializedRequest is null) { return (responseMessage, false); }

                // A request without a userId (e.g. version) is relayed as it is.
                if (firstTime && deserializedRequest.body.ContainsKey(USER_ID_KEY))
                {
                    // Only the first userId seen is kept; once firstTime is false, later requests
                    // carrying a different userId do not change it.
                    userId = deserializedRequest.body[USER_ID_KEY];
                    firstTime = false;
                    ScopeContext.PushProperty(USER_ID_KEY, userId);
                }


                if (deserializedRequest.type == NativeMessageType.login)
                {
                    string jwtToken = deserializedRequest.body["jwt"];
                    string environment = deserializedRequest.body["environment"];

                    // send proxy user details to SumoLogger
                    if (_uploadToSumo)
                    {
                        // Associates this process with the user for log upload, using the userId
                        // captured above, which is still empty if no request has carried one yet.
                        SumoLogger.CustomLogger.SetProcessAssociatedWithUser(CommonConstants.CALBERIO_PROCESS_NAME, jwtToken,
                            ProcessEnvironment.GetVersionWithArchitecture(GaltalixCommon.Models.Version.GetInstance().galtalixVersion), environment, userId);
                    }

                    _logger.Info("Sending message to GALTALIX Pipe Server: {Message}, userId: {UserId}, environment: {Environment}",
                                     deserializedRequest.type, userId, environment);
                    // The process id is added to the body and the request re-serialized, so the
                    // server receives the modified login rather than the original text.
                    deserializedRequest.body.Add("processId", Environment.ProcessId.ToString());
                    message = JsonSerializer.Serialize(deserializedRequest);
                }
                else
                {
                    _logger.Info("Sending message to GALTALIX Pipe Server: {Message}", message);
                }
                // The pipe is line-framed: WriteLine ends the request with a newline, and ReadLine
                // takes the reply up to the next one.
                await WriteLineWithTimeoutAsync(_pipeWriter!, message);
                // StreamWriter buffers, so without this flush the server may never see the line
                // and the read below would time out.
                await _pipeWriter!.FlushAsync();
                string? response = await ReadLineWithTimeoutAsync(_pipeReader!);
                // A null from ReadLine means the server closed the pipe; it is relayed as an empty
                // reply.
                responseMessage = response ?? string.Empty;
                _logger.Info("Received response from GALTALIX Pipe Server: {Message}", responseMessage);

                // exit app if user log out
                if (deserializedRequest.type == NativeMessageType.logout)
                {
                    if (_uploadToSumo)
                    {
                        CustomLogger.RemoveLogUser(userId);
                    }
                    return (responseMessage, true);
                }
            }
            catch (TimeoutException)
            {
                // Rethrown so ExecuteAsync logs it and shuts down; this covers connect, write and
                // read timeouts.
                _logger.Error("Pipe connection timed out. GALTALIX might not be running.");
                throw;
            }
            catch (IOException)
            {
                _logger.Info("GALTALIX Pipe Server got disconnected. Initiating graceful shutdown.");
                // ShutdownGracefullyAsync calls Environment.Exit, so on this path the return below
                // is not reached.
                await ShutdownGracefullyAsync();
            }
            return (responseMessage, false);
        }

        // Connects to the named pipe server asynchronously.
        private async Task ConnectToPipeServer()
        {
            ScopeContext.PushProperty(USER_ID_KEY, userId);
            // The connection is made only once; on later calls this method returns at once and the
            // existing reader and writer are reused.
            if (_pipeClient == null)
            {
                _pipeClient = _pipeFactory.CreateClient(CommonConstants.NATIVE_MESSAGING_PIPE_NAME);
                await _pipeClient.ConnectAsync(PIPE_CONNECT_TIMEOUT_MS);
                if (_pipeClient.IsConnected)
                {
                    _pipeReader = new StreamReader(_pipeClient, Encoding.UTF8);
                    _pipeWriter = new StreamWriter(_pipeClient, Encoding.UTF8);
                    _logger.Info("Connected to GALTALIX Named Pipe Server.");
                }
                else
                {
                    throw new IOException("Failed to connect to the Named Pipe Server.");
                }
            }
        }

        /// <summary>
        /// Bounds one line write at 30 s: the token source cancels the Delay, which then completes
        /// first in WhenAny and triggers the TimeoutException.
        /// </summary>
        private static async Task WriteLineWithTimeoutAsync(StreamWriter writer, string line)
        {
            using var cts = new CancellationTokenSource(PIPE_CONNECT_TIMEOUT_MS);
            var writeTask = writer.WriteLineAsync(line);

            if (await Task.WhenAny(writeTask, Task.Delay(Timeout.Infinite, cts.Token)) != writeTask)
            {
                throw new TimeoutException("WriteLineAsync operation timed out.");
            }

            // Awaiting again surfaces any exception the write itself threw, such as an IOException
            // on a broken pipe.
            await writeTask;
        }

        private static async Task<string?> ReadLineWithTimeoutAsync(StreamReader reader)
        {
            using var cts = new CancellationTokenSource(PIPE_CONNECT_TIMEOUT_MS);
            var readTask = reader.ReadLineAsync();

            // This is the same 30 s race as in the write; a server that never sends a
            // newline-terminated reply ends in TimeoutException.
            if (await Task.WhenAny(readTask, Task.Delay(Timeout.Infinite, cts.Token)) != readTask)
            {
                throw new TimeoutException("ReadLineAsync operation timed out.");
            }

            return await readTask;
        }

        // Gracefully shuts down the application by disposing of resources.
        private async Task ShutdownGracefullyAsync()
        {
            ScopeContext.PushProperty(USER_ID_KEY, userId);
            _logger.Info("Shutting down gracefully.");
            try
            {
                // The writer goes first because disposing a StreamWriter flushes its buffer into
                // the pipe it wraps before that pipe closes.
                DisposeSafely(_pipeWriter, "Pipe Writer");
                DisposeSafely(_pipeReader, "Pipe Reader");
                DisposeSafely(_pipeClient, "Pipe Client");
                DisposeSafely(_ioStreams.Stdout, "Stdout Writer");
                DisposeSafely(_ioStreams.Stdin, "Stdin Reader");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error during shutdown.");
            }
            finally
            {
                // Runs even if disposal threw something other than IOException; the exit code is 0
                // on every path, including errors and timeouts.
                await Task.Delay(500);
                ScopeContext.Clear();
                Environment.Exit(0);
            }
        }

        // Disposes of an IDisposable object, suppressing harmless pipe errors.
        private void DisposeSafely(IDisposable? disposable, string resourceName)
        {
            ScopeContext.PushProperty(USER_ID_KEY, userId);
            try
            {
                // Null is skipped, which covers a pipe that never connected; only IOException is
                // caught here, so other failures reach the catch in ShutdownGracefullyAsync.
                disposable?.Dispose();
            }
            catch (IOException)
            {
                // Suppress errors if the pipe is already closed or broken.
                _logger.Info("{ResourceName} was already closed or broken.", resourceName);
            }
        }
    }
}
