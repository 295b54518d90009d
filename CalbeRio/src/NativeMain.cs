/*
 * Starts the process. It sets the invariant culture as the default for all threads and calls
 * PowerThrottlingManager.SetHighQoS on the current process. When UploadToSumo is on, it configures
 * SumoLogger log upload from the shared Configurations. It then builds and runs a generic host
 * whose only hosted service is Worker. Any exception escaping startup or the host run is logged,
 * and NLog is shut down on every exit from Main.
 */
using GaltalixCommon.Services;
using CalbeRio.Interfaces;
using CalbeRio.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using System.Diagnostics;
using System.Globalization;

namespace CalbeRio
{
    public class NativeMain
    {
        /// <summary>
        /// Loads nlog.native.config when the class initialises, so this logger is configured before
        /// Main's first statement runs.
        /// </summary>
        private static readonly Logger _logger = LogManager
            .Setup()
            .LoadConfigurationFromFile("nlog.native.config", true)
            .GetCurrentClassLogger();
        public static void Main(string[] args)
        {
            try
            {
                _logger.Info("Starting CalbeRio App...");
                // Threads that have not set their own culture use these defaults, so number and
                // date formatting in later code does not depend on machine settings.
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
                CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

                PowerThrottlingManager.SetHighQoS(Process.GetCurrentProcess(), new string[] { "empty" });

                Configurations configs = Configurations.GetInstance();
                if (configs.UploadToSumo)
                {
                    int expiresInDays = 4;
                    SumoLogger.CustomLogger.SetLogInterval(configs.LogInterval);
                    SumoLogger.CustomLogger.UpdateConfig("ProcessLogsAssociatedWithUser", GaltalixCommon.Models.CommonConstants.CALBERIO_PROCESS_NAME, configs.ProxyServer, expiresInDays);
                }

                IHost host = CreateHostBuilder(args);
                host.Run();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unhandled exception in CalbeRio App.");
            }
            finally
            {
                LogManager.Shutdown();
            }
        }

        private static IHost CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureLogging(logging =>
                {
                    // Stdout carries Worker's framed binary replies, so clearing the default
                    // providers keeps console log text from mixing into them; NLog becomes the
                    // only provider.
                    logging.ClearProviders();
                    logging.AddNLog();
                })
                .ConfigureServices((hostContext, services) =>
            {
                services.AddHostedService<Worker>();
                services.AddScoped<IIOStreams, ConsoleIOStreams>();
                services.AddScoped<INamedPipeClientFactory, NamedPipeClientFactory>();
            })
            .Build();
    }
}
