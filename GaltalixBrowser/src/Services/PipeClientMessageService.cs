using CefSharp;
using GaltalixCommon.Models;
using GaltalixCommon.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using NLog.Config;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LogLevel = NLog.LogLevel;

namespace GaltalixBrowser.Services
{
    public class PipeClientMessageService
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private static NamedPipeClientStream pipeClient;
        private static StreamReader reader;
        private static StreamWriter writer;
        private static string userId;
        private static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private static CancellationToken cancellationToken;
        private static bool receiveMessages = true;
        /// <summary>
        /// MaxValue means no ping or auth seen yet; subtracting it from now gives a negative span,
        /// so the sleep check cannot fire before the first auth.
        /// </summary>
        private static DateTime lastPingReceived = DateTime.MaxValue;
        /// <summary>
        /// MaxValue marks "no failure streak"; now minus MaxValue is negative, so the threshold
        /// check stays false until a failure time is stored.
        /// </summary>
        private static DateTime firstPingFailure = DateTime.MaxValue;
        private static readonly int AUTH_INTERVAL_SECONDS = 30;
        private static readonly int NO_PING_THRESHOLD_MINUTES = 5;
        private static readonly int PING_ERROR_THRESHOLD_SECONDS = 120;

        private static DateTime lastAuthDone;
        private static bool uploadToSumo = false;

        public static string UserId { get => userId; set => userId = value; }

        /// <summary>
        /// Connect pipe client to pipe server and setup reader and writer to stream messages
        /// One pipe client will handle one userId, so the userId is used as the name of the pipe
        /// </summary>
        private static void StartPipeClient()
        {
            pipeClient = new NamedPipeClientStream(UserId);
            cancellationToken = cancellationTokenSource.Token;

            // Connect blocks without a timeout, so it runs on another task and the loop below
            // polls IsConnected at 500 ms steps up to the configured timeout.
            Task.Factory.StartNew(() => pipeClient.Connect());

            DateTime connectionTimeout = DateTime.Now.AddSeconds(CommonConstants.GALTALIX_BROWSER_PIPE_CLIENT_CONNECT_TIMEOUT_SECONDS);
            while (DateTime.Now < connectionTimeout)
            {
                if (pipeClient.IsConnected)
                {
                    reader = new StreamReader(pipeClient);
                    writer = new StreamWriter(pipeClient);
                    break;
                }
                Task.Delay(500).Wait();
            }

            // On timeout, reader stays null, so the first ReadLine in ReceiveMessageFromServer
            // yields null and throws IOException.
            if (!pipeClient.IsConnected)
            {
                logger.Error($"Connecting pipe client to pipe server timed out after {CommonConstants.GALTALIX_BROWSER_PIPE_CLIENT_CONNECT_TIMEOUT_SECONDS} seconds");
            }
        }

        /// <summary>
        /// Wait to receive message from the pipe server
        /// </summary>
        public static void ReceiveMessageFromServer()
        {
            // Start pipe client and connect to the pipe server
            StartPipeClient();

            uploadToSumo = Configurations.GetInstance().UploadToSumo;
            // Go through all pipe messages and take action based on message type
            while (receiveMessages)
            {
                // Receive pipe message from server
                string receivedMessage = reader?.ReadLine() ?? 
                throw new IOException("Received null message from pipe server. The GalneRen process might have been stopped.");
                PipeMessageRequest pipeMessageRequest = JsonSerializer.Deserialize<PipeMessageRequest>(receivedMessage);
                logger.Debug($"Received {pipeMessageRequest?.messageType} message from server for userId: {pipeMessageRequest?.userId}");
                // A null request or an unknown type throws, which ends the loop and the process
                // instead of skipping the message.
                switch (pipeMessageRequest?.messageType)
                {
                    case PipeMessageType.AUTH:
                        HandleAuthMessage(pipeMessageRequest);
                        break;
                    case PipeMessageType.PING:
                        HandlePingMessage();
                        break;
                    case PipeMessageType.LOGOUT:
                        // Break from while loop so that pipe client can exit
                        receiveMessages = false;
                        HandleLogoutMessage();
                        if (uploadToSumo)
                        {
                            SumoLogger.CustomLogger.RemoveLogUser(pipeMessageRequest.userId);
                        }
                        break;
                    default:
                        throw new InvalidOperationException("Unrecognized pipe message type");
                }
            }

            // Cancel the hosted service
            logger.Debug("Cancel the hosted Refresh Service");
            // The pipe is disposed before cancelling, so the hosted RefreshService host stops only
            // after the pipe is gone.
            pipeClient?.Dispose();
            cancellationTokenSource.Cancel();
            logger.Debug("Stopped listening for messages from server");
        }

        private static void SendMessageToServer(PipeMessageResponse pipeMessageResponse)
        {
            string pipeMessageResponseJson = JsonSerializer.Serialize(pipeMessageResponse);
            // Null-conditional writes make sending a silent no-op when the pipe never connected;
            // Flush is needed because StreamWriter buffers and the server reads whole lines.
            writer?.WriteLine(pipeMessageResponseJson);
            writer?.Flush();
            logger.Debug($"Sending {pipeMessageResponse.messageType} response message to server for userId : {userId} with status {pipeMessageResponse.status}");
        }

        /// <summary>
        /// If this the first instance of pipe client, prepare data and run the CEF browser in Galtalix webapp
        /// If CEF browser is already setup, set the current data
        /// </summary>
        /// <param name="message"></param>
        private static void HandleAuthMessage(PipeMessageRequest message)
        {
            GaltalixWebApp galtalixWebApp = GaltalixWebApp.GetInstance();
            // Only the first auth creates the web app and starts the RefreshService host; the host
            // is started without awaiting and stops when the shared token is cancelled.
            if (galtalixWebApp == default)
            {
                galtalixWebApp = GaltalixWebApp.GetInstance(message.domain);
                galtalixWebApp.SetAuthData(message.jwt, message.environment, message.userId, message.galtalixVersion, true);
                Host.CreateDefaultBuilder()
                        .ConfigureServices((hostBuilderContext, serviceCollection) =>
                        {
                            serviceCollection.AddHostedService<RefreshService>();
                        }).RunConsoleAsync(cancellationToken);
                lastAuthDone = DateTime.UtcNow;
            }
            else if ((DateTime.UtcNow - lastAuthDone).TotalSeconds >= AUTH_INTERVAL_SECONDS)
            {
                galtalixWebApp.SetAuthData(message.jwt, message.environment, message.userId, message.galtalixVersion, false);
                lastAuthDone = DateTime.UtcNow;
            }
            else
            {
                logger.Debug($"Skip setting auth in galtalix-webapp as it is done recently");
            }

            if (uploadToSumo)
            {
                SumoLogger.CustomLogger.SetProcessAssociatedWithUser(CommonConstants.GALTALIX_BROWSER_PROCESS_NAME, message.jwt,
                    message.galtalixVersion, message.environment, message.userId);
            }

            // Auth counts as a ping so the no-ping timer starts from the first auth rather than
            // from MaxValue.
            lastPingReceived = DateTime.UtcNow;

            // Handle auth message requires auth success response to main process
            SendMessageToServer(new PipeMessageResponse(PipeMessageType.AUTH));
        }

        /// <summary>
        /// Check status of auth, webrtc sink connection and send appropriate message back to core process
        /// </summary>
        private static void HandlePingMessage()
        {
            GaltalixWebApp galtalixWebApp = GaltalixWebApp.GetInstance();

            // If system goes to sleep, it affects pipe and pipe messages, so if ping message not received for
            // more than threshold time, then just exit the browser process and let the core start new instance
            var timeSinceLastPing = DateTime.UtcNow - lastPingReceived;
            // For example, a ping arriving 6 minutes after the previous one requests a restart,
            // regardless of web app state.
            if (timeSinceLastPing.TotalMinutes >= NO_PING_THRESHOLD_MINUTES)
            {
                logger.Error($"Last ping received is more than {NO_PING_THRESHOLD_MINUTES} minutes, system might " +
                    $"have been in sleep mode. Exiting the galtalix browser process for userId: {UserId}");
                // Stopping the loop here means the process exits after replying EXIT instead of
                // waiting for a logout.
                receiveMessages = false;
                SendMessageToServer(new PipeMessageResponse(PipeMessageType.PING, PipeMessageResponseStatus.EXIT));
            }
            else if (galtalixWebApp != default && galtalixWebApp.IsAuthLoading)
            {
                logger.Debug($"Login request is being processed");
                SendMessageToServer(new PipeMessageResponse(PipeMessageType.PING, PipeMessageResponseStatus.ACCEPTED));
            }
            else if (galtalixWebApp != default && galtalixWebApp.IsWebrtcSdkActive(UserId))
            {
                SendMessageToServer(new PipeMessageResponse(PipeMessageType.PING));
                // Reset first ping
                if (!firstPingFailure.Equals(DateTime.MaxValue))
                {
                    logger.Debug($"Resetting first ping failure, as ping is successful");
                    firstPingFailure = DateTime.MaxValue;
                }
            }
            else
            {
                if (galtalixWebApp == default)
                {
                    logger.Warn("GaltalixWebApp instance is null for userId : " + UserId);
                }
                else
                {
                    logger.Warn("WebRTC SDK is not active for userId : " + UserId);
                }

                // If ping error threshold seconds reached, close the browser process
                if ((DateTime.UtcNow - firstPingFailure).TotalSeconds >= PING_ERROR_THRESHOLD_SECONDS)
                {
                    logger.Error("Ping error threshold reached, exiting the Galtalix browser process for userId: " + UserId);
                    receiveMessages = false;
                    SendMessageToServer(new PipeMessageResponse(PipeMessageType.PING, PipeMessageResponseStatus.EXIT));
                }
                else
                {
                    SendMessageToServer(new PipeMessageResponse(PipeMessageType.PING, PipeMessageResponseStatus.FAILURE));
                }

                // Save the first ping failure time
                if (firstPingFailure.Equals(DateTime.MaxValue))
                {
                    logger.Debug("Setting first ping failure");
                    firstPingFailure = DateTime.UtcNow;
                }
            }

            // Updated on every ping, including the restart path, so the sleep check measures the
            // gap between consecutive pings.
            lastPingReceived = DateTime.UtcNow;
        }

        /// <summary>
        /// If CEF browser is initialized successfully, disconnect WebRTC SDK in galtalix-webapp
        /// </summary>
        private static void HandleLogoutMessage()
        {
            // Send logout success message back to core process
            SendMessageToServer(new PipeMessageResponse(PipeMessageType.LOGOUT));

            GaltalixWebApp galtalixWebApp = GaltalixWebApp.GetInstance();
            if (galtalixWebApp != default)
            {
                // If auth is set in GaltalixWebApp, disconnect webrtc; else if auth is loading,
                // wait for processes to finish otherwise quit if not set
                int maxWaitIterations = 20;
                // 20 iterations of 500 ms give about 10 seconds to wait for a pending login before
                // giving up without disconnecting.
                while (maxWaitIterations-- > 0)
                {
                    if (!galtalixWebApp.IsAuthLoading && galtalixWebApp.IsWebrtcSdkActive(UserId))
                    {
                        galtalixWebApp.DisconnectWebrtcSdk(UserId);
                        break;
                    }
                    else if (!galtalixWebApp.IsAuthLoading)
                    {
                        break;
                    }
                    else
                    {
                        Task.Delay(500).Wait();
                    }
                }
            }
        }
    }
}
