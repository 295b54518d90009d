/*
 * Serves a per-user named pipe, named after the user id, over which the service sends a JSON
 * request line to a client process and reads one JSON response line back. StartPipeServer creates
 * the server end and waits for the client on a background task. SendAndReceiveMessage later finds
 * the resulting wrapper by userId in Session.UserIdToPipe. It polls for a connection until a
 * configured timeout and performs one locked write-and-read exchange. On any failure it disposes
 * the pipe, drops the session entry and starts deleting the user's cache folders.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using GaltalixCommon.Models;
using GaltalixCommon.Services;
using GalneRen.Models;
using NLog;

namespace GalneRen.Services
{
    public class PipeServerMessageService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public static PipeServerReaderWriter? StartPipeServer(string userId)
        {
            try
            {
                // The pipe name is the user id itself, and this constructor allows only one server
                // instance of that name.
                var pipeServer = new NamedPipeServerStream(userId);
                logger.Info("Starting new pipe server for user");

                // WaitForConnection blocks, so it runs on a separate task. This method therefore
                // returns at once with a wrapper whose pipe may not be connected yet, and
                // SendAndReceiveMessage waits for IsConnected.
                Task.Factory.StartNew(() =>
                {
                    pipeServer.WaitForConnection(); // asynchronous wait
                });

                return new PipeServerReaderWriter(pipeServer);
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to start pipe server, facing exception {ex}");
                // Any creation failure yields null instead of an exception.
                return null;
            }
        }

        public static PipeMessageResponse SendAndReceiveMessage(PipeMessageRequest pipeMessageRequest)
        {
            // An unknown userId returns null without touching any pipe or session entry.
            if(!Session.UserIdToPipe.TryGetValue(pipeMessageRequest.userId, out PipeServerReaderWriter? pipeServerReaderWriter))
            {
                logger.Error($"Session does not contain Pipe for userId: {pipeMessageRequest.userId}");
                return null;
            }
            NamedPipeServerStream? pipeServer = pipeServerReaderWriter.pipeServer;

            // Write the request
            StreamWriter? writer = pipeServerReaderWriter.writer;
            var serializedMessage = JsonSerializer.Serialize(pipeMessageRequest);
            PipeMessageResponse? pipeMessageResponse = null;
            try
            {
                // Wait for a client to connect with a timeout
                var connectionTimeout = DateTime.Now.AddSeconds(CommonConstants.GALTALIX_PIPE_SERVER_CONNECT_TIMEOUT_SECONDS);
                // Polls IsConnected every 500 ms, so a timeout of T seconds allows about 2T
                // checks, and the calling thread stays blocked for the whole wait.
                while (DateTime.Now < connectionTimeout)
                {
                    if (pipeServer.IsConnected)
                    {
                        // Recorded as soon as any connection is seen, so a later failure skips the
                        // test connection below.
                        pipeServerReaderWriter.isClientConnectedAtLeastOnce = true;
                        // One request at a time on the user's pipe, so each caller reads its own response.
                        lock (pipeServerReaderWriter)
                        {
                            SendMessageToClient(writer, serializedMessage, pipeMessageRequest);
                            pipeMessageResponse = ReceiveMessageFromClient(pipeServerReaderWriter, pipeMessageRequest.userId);
                        }
                        break; // Exit the loop if connected
                    }

                    // Small delay to prevent tight loop
                    Task.Delay(500).Wait();
                }

                // A connected pipe leaves the loop only after an exchange, so still being
                // disconnected here means the wait ran out.
                if (!pipeServer.IsConnected)
                {
                        // trying a sample pipe connection(lifecycle : instantiation->connection->disposal) in case if pipe client has never connected to server
                    if (!pipeServerReaderWriter.isClientConnectedAtLeastOnce)
                    {
                        logger.Info($"Pipe client has never connected to server");
                        using (var testClient = new NamedPipeClientStream(pipeMessageRequest.userId))
                        {
                            // Connect(100) waits at most 100 ms; if it fails, its TimeoutException
                            // is handled by the same catch as the one thrown below.
                            testClient.Connect(100);
                        }
                    }
                    
                    throw new TimeoutException($"Pipe connection timed out after {CommonConstants.GALTALIX_PIPE_SERVER_CONNECT_TIMEOUT_SECONDS} seconds");
                }

            }
            catch (Exception ex)
            {
                logger.Error($"{ex}");
                // Once the pipe is disposed and removed from the session, later calls for this
                // user find no entry until a new server is registered. The cache cleanup is
                // started here but not awaited.
                pipeServer.Dispose();
                Session.UserIdToPipe.TryRemove(pipeMessageRequest.userId, out _);
                _ = FileSystemService.DeleteAllDirectoriesStartingWithAsync(CommonConstants.GALTALIX_BROWSER_CACHE_FOLDER, pipeMessageRequest.userId);
            }

            // Return the response to the caller, if no response or timeout occurs, the response will be null.
            return pipeMessageResponse;
        }

        /// <summary>
        /// Any failure while writing, including a broken pipe, is rethrown as IOException, so
        /// callers see a single kind of communication error.
        /// </summary>
        private static void SendMessageToClient(StreamWriter writer, string? serializedMessage, PipeMessageRequest pipeMessageRequest)
        {

            try
            {
                logger.Debug($"Sending {pipeMessageRequest.messageType} message to client for userId: {pipeMessageRequest.userId}");
                writer.WriteLine(serializedMessage);
                writer.Flush();
            }
            catch (Exception ex)
            {
                // Treat as ipc communication problem.
                throw new IOException("Exception while sending message to pipe client", ex);
            }
        }

        private static PipeMessageResponse? ReceiveMessageFromClient(PipeServerReaderWriter pipeServerReaderWriter, string userId)
        {
            try
            {
                var reader = pipeServerReaderWriter.reader;
                // ReadLine blocks until the client writes a full line, and null means the client
                // closed its end.
                var responseText = reader.ReadLine();
                if (responseText == null)
                {
                    throw new IOException("Received null message from pipe client. The GaltalixBrowser process might have been stopped.");
                }

                // The JSON text null deserializes to null, which is returned as is; the log line
                // then shows unrecognized and unknown.
                var responseMessage = JsonSerializer.Deserialize<PipeMessageResponse>(responseText);
                logger.Info($"Received {responseMessage?.messageType.ToString() ?? "unrecognized"} response message from client for userId : {userId} with status {responseMessage?.status.ToString() ?? "unknown"}");

                return responseMessage;
            }
            catch (Exception ex)
            {
                // Treat as ipc communication problem.
                throw new IOException("Exception while receiving message from pipe client", ex);
            }
        }
    }
}
