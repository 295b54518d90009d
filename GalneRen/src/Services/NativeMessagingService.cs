/*
 * Runs a hosted background loop that serves a Windows named pipe to native-messaging clients, with
 * one pipe instance per connection and at most ten at once. The accept loop takes a semaphore
 * slot, builds an access list chosen by configuration, creates a message-mode pipe instance and
 * waits for a client. It then hands the connected stream to a per-client task, which reads one
 * JSON request per line, routes it through ProcessMessage to the injected handler and writes a
 * JSON response line back. Each client task owns its stream and its slot and gives both back in
 * CleanupClient. StopAsync cancels the shared token source, waits for the recorded client tasks
 * and only then disposes the semaphore.
 */
using System.IO.Pipes;
using System.Text;
using GalneRen.Models;
using System.Text.Json;
using System.Security.Principal;
using System.Collections.Concurrent;
using GaltalixCommon.Models;
using GalneRen.Interfaces;
using GaltalixCommon.Services;

namespace GalneRen.Services
{
    public class NativeMessagingService : BackgroundService
    {
        private readonly ILogger<NativeMessagingService> _logger;
        private readonly IMessageHandler<NativeMessageResponse> _messageHandler;
        /// <summary>
        /// Cancelled only by StopAsync; it is linked with the host token, so either one signals the
        /// accept loop and every client loop.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Count of connected clients, changed only through Interlocked and used only in log
        /// messages; the semaphore, not this field, limits connections.
        /// </summary>
        private int _activeClients = 0;
        /// <summary>
        /// Ten serves both as the semaphore capacity and as the maximum number of server instances
        /// passed when each pipe instance is created, so the two limits agree.
        /// </summary>
        private const int MaxClients = 10;
        /// <summary>
        /// Holds the running client tasks so StopAsync can await them; each task's continuation
        /// takes one entry back out when the task ends.
        /// </summary>
        private readonly ConcurrentBag<Task> _clientHandlers = new ConcurrentBag<Task>();
        private readonly SemaphoreSlim _clientSemaphore = new SemaphoreSlim(MaxClients, MaxClients);

        public NativeMessagingService(ILogger<NativeMessagingService> logger, IMessageHandler<NativeMessageResponse> messageHandler)
        {
            _logger = logger;
            _messageHandler = messageHandler;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Combine both cancellation tokens so that tasks are canceled if either is triggered
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _cts.Token);

            try
            {
                await AcceptClientsAsync(linkedCts.Token);
            }
            finally
            {
                // The linked source is disposed once the accept loop has returned, which happens
                // when either token is cancelled.
                linkedCts.Dispose();
            }
        }
        private async Task AcceptClientsAsync(CancellationToken cancellationToken)
        {
            // Each pass creates one new pipe instance and waits for one client, so another
            // instance is listening as soon as the previous one is handed off.
            while (!cancellationToken.IsCancellationRequested)
            {
                bool acquired = false;
                NamedPipeServerStream? server = null;
                try
                {
                    _logger.LogDebug("Inside AcceptClientsAsync");

                    // Wait for an available connection slot.
                    acquired = await _clientSemaphore.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
                    // WaitAsync returns false when all ten slots are still held after 30 seconds;
                    // the loop then retries rather than failing, logging a warning every 30
                    // seconds while the server stays full.
                    if (!acquired)
                    {
                        _logger.LogWarning("Max clients reached - {MaxClients}. Waiting for available slot...", MaxClients);
                        continue;
                    }

                    // If the configured value equals CommonConstants.WORLD_SID, the Everyone group
                    // gets full control and no other rule is added. Any other value gives the
                    // narrower list below, in which ordinary signed-in users get read and write
                    // only.
                    PipeSecurity pipeSecurity = new PipeSecurity();
                    // Add explicit permission for the Authenticated Users group
                    if(Configurations.GetInstance().NativeMessagingPipeSecurity.Equals(CommonConstants.WORLD_SID))
                    {
                        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                              PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    }
                    else
                    {
                        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                                                PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

                        // Add Administrators access (needed for admin operations)
                        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                                                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

                        // Explicitly allow the SYSTEM account
                        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

                        // Add access for LocalService service account
                        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
                                                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

                        // if galtalix is installed, and running from VS add access for current user.
                        // This will be useful during the testing of the code from the Visual Studio.
                        // And we are not checking for a SID that is similar to the NetworkService SID or ANonymous SID. (those will be running the service.)
                        if (ProcessEnvironment.IsRunningFromVisualStudio())
                        {
                            // The current account is added only when it is not SYSTEM,
                            // NetworkService or LocalService, so none of those service accounts
                            // gains an extra full-control rule here.
                            var currentSid = WindowsIdentity.GetCurrent().User;
                            if (currentSid != null &&
                                currentSid.Value != new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value &&
                                currentSid.Value != new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null).Value &&
                                currentSid.Value != new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null).Value
                                )
                            {
                                pipeSecurity.AddAccessRule(new PipeAccessRule(currentSid, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                            }
                        }
                    }

                    // Create a named pipe server stream using the provided pipe name. This will be used to communicate with native messaging clients.
                    server = NamedPipeServerStreamAcl.Create(CommonConstants.NATIVE_MESSAGING_PIPE_NAME,
                        PipeDirection.InOut, MaxClients, PipeTransmissionMode.Message, PipeOptions.Asynchronous,
                        1024, 1024,
                        pipeSecurity, System.IO.HandleInheritability.None);
                    _logger.LogInformation("Waiting for new client connection, Active clients: {ActiveClients}", _activeClients);
                    // Cancellation during this wait throws OperationCanceledException, which ends
                    // the loop through the first catch below.
                    await server.WaitForConnectionAsync(cancellationToken);

                    // The count rises only once a client is actually connected; the matching
                    // decrement is in CleanupClient.
                    Interlocked.Increment(ref _activeClients);
                    _logger.LogInformation("New client connected. Active clients: {ActiveClients}", _activeClients);

                    // The handler is not awaited, so the loop goes straight back to accept the
                    // next client, and from here on the handler owns both the stream and the slot.
                    // The continuation runs synchronously when the handler ends and shrinks the
                    // bag by one entry.
                    var handlerTask = HandleClientAsync(server, cancellationToken)
                        .ContinueWith(t => { _clientHandlers.TryTake(out _); }, TaskContinuationOptions.ExecuteSynchronously);

                    _clientHandlers.Add(handlerTask);
                    _logger.LogDebug("Client handler is added to concurrent bag");
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Server shutting down, stopping client acceptance.");
                    break;
                }
                catch (Exception ex)
                {
                    // Errors caught here arise before the handoff, such as creating the pipe
                    // instance. If creation itself failed, server is still null, which
                    // DisposePipeStream accepts. If the wait threw, acquired is still false, so no
                    // slot that was never taken gets released.
                    _logger.LogError(ex, "Error while accepting client connection.");
                    // No handler took the pipe, so its stream and its slot are given back here.
                    DisposePipeStream(server);
                    if (acquired) _clientSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Serves one connected client until it closes its end, the pipe breaks or shutdown is
        /// signalled, answering newline-delimited UTF-8 JSON requests in the order they arrive.
        /// </summary>
        private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
        {
            StreamReader? reader = null;
            StreamWriter? writer = null;

            try
            {
                // Reader and writer wrap the same pipe stream, so disposing either one also closes
                // the pipe; that is why both go through DisposePipeStream in the finally block.
                reader = new StreamReader(server, Encoding.UTF8);
                writer = new StreamWriter(server, Encoding.UTF8);
                // userId starts unknown and is filled from the first request whose body carries
                // one, so log lines before that show undefined.
                string? userId = null;
                while (!cancellationToken.IsCancellationRequested && server.IsConnected)
                {
                    try
                    {
                        // ReadLineAsync is given no token, so a pending read does not end on
                        // cancellation alone; it returns when the client sends a line, closes its
                        // end or the pipe fails.
                        string? requestJson = await reader.ReadLineAsync();
                        // A null line means end of stream, because the client closed its end.
                        if (requestJson == null)
                        {
                            _logger.LogInformation("Pipe client ended stream for userId {userId}.", userId ?? "undefined");
                            return;
                        }

                        if (string.IsNullOrWhiteSpace(requestJson))
                        {
                            _logger.LogWarning("Received an empty line from pipe client for userId {userId}. Continuing to next message.", userId ?? "undefined");
                            continue;
                        }

                        // Malformed JSON throws JsonException, which the general catch below
                        // handles, so a bad line is skipped without any reply; the literal text
                        // null deserializes to a null request and is skipped here.
                        var request = JsonSerializer.Deserialize<NativeMessageRequest>(requestJson);

                        if (request == null)
                        {
                            _logger.LogWarning("Received an invalid request for userId {userId}. Continuing to next message.", userId ?? "undefined");
                            continue;
                        }
                        else
                        {
                            // Only some requests carry a userId; the last one seen stays.
                            userId = request.body.GetValueOrDefault("userId", userId);
                        }

                        // ProcessMessage returns null for an unknown type, which serializes as the
                        // JSON text null and is still sent back. A missing or malformed body field
                        // throws instead, and no reply is written for that request.
                        var response = JsonSerializer.Serialize(ProcessMessage(request));
                        // The scope adds userId to every NLog event logged during this iteration;
                        // the finally block clears whatever scope remains when the client ends.
                        using var userIdScope = NLog.ScopeContext.PushProperty("userId", userId);
                        // The client may have gone while the request was being handled, and
                        // writing to a broken pipe would otherwise surface as an IOException.
                        if (!server.IsConnected)
                        {
                            _logger.LogWarning("Client disconnected for userId {userId} before response could be sent.", userId ?? "undefined");
                            return;
                        }

                        await writer.WriteLineAsync(response);
                        // StreamWriter buffers by default, so without this flush the response
                        // could stay in memory while the client waits for it.
                        await writer.FlushAsync(cancellationToken);
                        _logger.LogInformation("Response sent to pipe client for userId {userId}, {response}", userId ?? "undefined", response);
                    }
                    catch (IOException ioEx)
                    {
                        // A broken pipe ends this client rather than retrying, since further reads
                        // on it cannot succeed.
                        _logger.LogWarning("Pipe client disconnected for userId {userId} : {exception}", userId ?? "undefined", ioEx);
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("Service shutdown requested for userId {userId}.", userId ?? "undefined");
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Errors such as JsonException, KeyNotFoundException or FormatException
                        // from a single request affect only that request.
                        _logger.LogError(ex, "Unexpected error processing pipe client request for userId {userId}.", userId ?? "undefined");
                        // Continue loop to attempt to read next message from client
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-request catch, such as building the
                // reader or writer.
                _logger.LogError(ex, "Unexpected error when handling client connection");
                return;
            }
            finally
            {
                // The writer is disposed first, then the reader, then the pipe itself.
                // CleanupClient runs last so the slot is freed only after the streams are closed,
                // and the scope is cleared so the old userId does not carry into later log events.
                DisposePipeStream(writer);
                DisposePipeStream(reader);
                CleanupClient(server);
                NLog.ScopeContext.Clear();
            }
        }

        // Client-side half-close/cancel often trips server-side ObjectDisposedException/IOException while we are
        // still disposing the NamedPipeServerStream. Log as information so production does not escalate to Error.
        private void DisposePipeStream(IDisposable? disposable)
        {
            try
            {
                // Null is accepted, so callers can pass a stream that was never created. Only
                // IOException and ObjectDisposedException are absorbed; any other exception still
                // propagates to the caller.
                disposable?.Dispose();
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                _logger.LogInformation(ex, "Pipe stream dispose hit IOException (client often disconnects first); continuing cleanup.");
            }
        }

        /// <summary>
        /// Maps the request type to the matching handler call and reads each call's arguments from
        /// the request body by key.
        /// </summary>
        public NativeMessageResponse? ProcessMessage(NativeMessageRequest request)
        {
            try
            {
                switch (request.type)
                {
                    case NativeMessageType.galtalixId:
                        return _messageHandler.GaltalixId();

                    case NativeMessageType.login:
                        // jwt, environment and processId are required and throw
                        // KeyNotFoundException when absent, while domain defaults to an empty
                        // string. processId must parse as an int: "1234" gives 1234, but "abc"
                        // throws FormatException.
                        return _messageHandler.Login(
                            request.body["jwt"],
                            request.body["environment"],
                            request.body.GetValueOrDefault("domain", string.Empty),
                            int.Parse(request.body["processId"])
                        );

                    case NativeMessageType.ping:
                        return _messageHandler.Ping(request.body["userId"]);

                    case NativeMessageType.logout:
                        return _messageHandler.Logout(request.body["userId"]);

                    case NativeMessageType.version:
                        return _messageHandler.Version();

                    // Types with no case give null rather than an error.
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing message.");
                // The error is logged here and rethrown, so HandleClientAsync logs it a second
                // time and moves on to the next request.
                throw;
            }
        }

        /// <summary>
        /// Disconnects and disposes the instance, then lowers the client count and frees the
        /// semaphore slot that AcceptClientsAsync took for this connection.
        /// </summary>
        private void CleanupClient(NamedPipeServerStream server)
        {
            try
            {
                if (server.IsConnected)
                {
                    server.Disconnect();
                }
                
                server.Dispose();
                Interlocked.Decrement(ref _activeClients);
                _logger.LogInformation("Pipe client disconnected. Active clients: {ActiveClients}", _activeClients);
                // The slot is released last, so a new connection is admitted only after this one
                // has been disposed and counted down.
                _clientSemaphore.Release();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during client cleanup.");
            }
        }

        /// <summary>
        /// Cancelling the internal source signals the accept loop and every client loop through the
        /// linked token. The method then waits for all client tasks, disposes the semaphore and the
        /// source, and finally lets the base class stop ExecuteAsync.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("Service stopping. Cleaning up resources...");
                
                // Cancel the operations
                _cts.Cancel();
                
                // Wait for all client handlers to complete
                await Task.WhenAll(_clientHandlers);
                _logger.LogInformation("All clients disconnected.");
                
                // Clean up resources
                _clientSemaphore.Dispose();
                _cts.Dispose();
                
                // The base implementation cancels the host token and waits for ExecuteAsync to
                // return.
                await base.StopAsync(cancellationToken);
                _logger.LogInformation("Cleanup completed. Exiting application...");
            }
            catch (Exception ex)
            {
                // Shutdown errors are logged and not rethrown, so the host's stop sequence carries
                // on.
                _logger.LogError(ex, "Error during shutdown.");
            }
        }
    }
}
