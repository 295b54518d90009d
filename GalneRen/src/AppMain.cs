/*
 * Entry point of the GalneRen process: it fixes the culture, logs the CPU, account and version
 * details, optionally reconfigures the custom logger for Sumo Logic upload, clears browser cache
 * folders, then hands control to GaltalixServer.Start, which blocks while the server runs. Any
 * exception ends the run with an error log. The finally block always logs the stop and shuts NLog
 * down, so Main returns 0 in every case.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using GaltalixCommon.Models;
using GaltalixCommon.Services;
using Microsoft.Win32;
using NLog;
using SumoLogger;

namespace GalneRen;

public class AppMain
{
    /// <summary>
    /// Initialized on first use of AppMain, so nlog.main.config is loaded before Main writes its
    /// first log line.
    /// </summary>
    private static readonly Logger logger = LogManager.Setup().LoadConfigurationFromFile("nlog.main.config", true).GetCurrentClassLogger();
    private static readonly string SYSTEM_ACCOUNT = @"NT AUTHORITY\SYSTEM";

    public static int Main()
    {
        try
        {
            // Invariant culture for every new thread keeps number and date formatting the same
            // regardless of the machine's regional settings.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            LogCpuName();
            PowerThrottlingManager.SetHighQoS(Process.GetCurrentProcess(), new string[] { "empty" });

            string currentAccount = WindowsIdentity.GetCurrent().Name;
            // Ordinal, case-insensitive match against the local system account name; any other
            // identity is reported as a custom account.
            string accountType = string.Equals(currentAccount, SYSTEM_ACCOUNT, StringComparison.OrdinalIgnoreCase)
                ? "Default Local System Account"
                : "Custom Account";
            string architecture = Environment.Is64BitProcess
                ? "(" + CommonConstants.ARCHITECTURE_X64 + ")"
                : "(" + CommonConstants.ARCHITECTURE_X86 + ")";
            string galtalixVersion = GaltalixCommon.Models.Version.GetInstance().galtalixVersion + " " + architecture;
            logger.Info("Starting GALTALIX " + galtalixVersion + " from " + accountType);

            Configurations configurations = Configurations.GetInstance();
            // Sumo upload setup runs only when it is enabled in configuration; otherwise logging
            // stays as nlog.main.config set it.
            if (configurations.UploadToSumo)
            {
                CustomLogger.SetGaltalixVersion(galtalixVersion);
                CustomLogger.SetLogInterval(configurations.LogInterval);
                int expiresInDays = 4;
                CustomLogger.UpdateConfig("ProcessLog", "GalneRen", configurations.ProxyServer, expiresInDays);
                logger.Debug("Logging reconfigured for uploading to sumologic");
            }

            FileSystemService.DeleteAllDirectoriesStartingWithAsync(CommonConstants.GALTALIX_BROWSER_CACHE_FOLDER, string.Empty);
            // Blocks until the chosen server stops, so the finally block below runs only at
            // shutdown.
            GalneRen.Services.GaltalixServer.Start(configurations.CommunicationMode);
        }
        catch (Exception e)
        {
            logger.Error(e, "Stopped because of exception");
        }
        finally
        {
            logger.Info("Stopping GALTALIX");
            // Flushes and closes NLog targets so buffered messages are written before the process
            // exits.
            LogManager.Shutdown();
        }

        return 0;
    }

    /// <summary>
    /// Failures here are only warnings, so startup continues without the CPU name.
    /// </summary>
    private static void LogCpuName()
    {
        try
        {
            using RegistryKey? cpuKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0\");
            if (cpuKey != null)
            {
                object? cpuName = cpuKey.GetValue("ProcessorNameString");
                logger.Info($"CPU = {cpuName}");
            }
            else
            {
                logger.Warn("Failed to read CPU name");
            }
        }
        catch (Exception e)
        {
            logger.Warn($"Facing exception when reading CPU name - {e}");
        }
    }
}
