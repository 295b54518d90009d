/*
 * Starts both the main browser process and the CEF subprocesses, which run this same executable.
 * Main tells the two apart by whether any argument starts with --type. It validates the command
 * line in BuildCommandLineArgs and passes the checked list to GaltalixWebApp.Load. For the main
 * process it first sets up user-scoped logging and the user id environment variable, and after
 * Load it starts the pipe client. The finally block shuts down CEF and NLog on every path that
 * enters the try block.
 */
using CefSharp;
using CefSharp.BrowserSubprocess;
using CefSharp.OffScreen;
using GaltalixBrowser.Services;
using GaltalixCommon.Services;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using NLog;
using NLog.Targets.Wrappers;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;

namespace GaltalixBrowser
{
    public class ProcessMain
    {
        private static readonly Logger logger = NLog.LogManager.Setup()
    .LoadConfigurationFromFile("nlog.main.config")
    .GetCurrentClassLogger();

        // An explicit static constructor makes the runtime run the initializer above before Main,
        // instead of at the first use of the logger.
        static ProcessMain()
        {
        }

        /// <summary>
        /// Returns 1 when args is null or empty or when an exception escapes the try block, and 0
        /// otherwise. The value Load returns, including a subprocess exit code, is not used.
        /// </summary>
        public static int Main(string[] args)
        {
            // Gives the userId scope property an empty value, and subprocess log entries keep it
            // that way throughout.
            NLog.ScopeContext.PushProperty("userId", "");
            // Both early returns happen before the try block, so neither Cef.Shutdown nor
            // LogManager.Shutdown runs for them.
            if (args == null)
            {
                logger.Error("Arguments list is null");
                return 1;
            }
            if (args.Length == 0)
            {
                logger.Error($"Invalid number of arguments : {args.Length}");
                return 1;
            }
            try
            {
                // Makes the invariant culture the default for the process's threads, so
                // culture-sensitive formatting and parsing do not follow the machine locale.
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
                CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
                GaltalixCommon.Services.PowerThrottlingManager.SetHighQoS(Process.GetCurrentProcess(), args);

                if (IsMainGaltalixBrowserProcess(args))
                {
                    // args[0] is taken as the user id here, before BuildCommandLineArgs checks its
                    // format during the call to Load.
                    NLog.ScopeContext.PushProperty("userId", args[0] ?? "");
                    var config = GaltalixCommon.Services.Configurations.GetInstance();
                    if (config.UploadToSumo)
                    {
                        // Log upload is set up only when UploadToSumo is on, using the configured
                        // interval and proxy, with 4 passed as expiresInDays.
                        int expiresInDays = 4;
                        SumoLogger.CustomLogger.SetLogInterval(config.LogInterval);
                        SumoLogger.CustomLogger.UpdateConfig("ProcessLogsAssociatedWithUser", GaltalixCommon.Models.CommonConstants.GALTALIX_BROWSER_PROCESS_NAME, config.ProxyServer,expiresInDays);
                    }
                    // The user id goes into an environment variable because GaltalixWebApp.Load reads
                    // it from there to name the cache folder and the console log file.
                    Environment.SetEnvironmentVariable(GaltalixCommon.Models.CommonConstants.GALTALIX_USERID, args[0]);

                }
                // BuildCommandLineArgs throws on any rejected argument before Load runs, so CEF
                // never starts with an unchecked command line. In a subprocess, Load returns after
                // SelfHost has run that subprocess; in the main process, it returns after CEF is
                // initialized.
                GaltalixWebApp.Load(BuildCommandLineArgs(args).ToArray());

                if (IsMainGaltalixBrowserProcess(args))
                {
                    // The pipe client starts only once CEF is up, and the scope is cleared after
                    // ReceiveMessageFromServer returns.
                    PipeClientMessageService.UserId = args[0];
                    PipeClientMessageService.ReceiveMessageFromServer();
                    NLog.ScopeContext.Clear();
                }

                return 0;
            }
            catch (Exception e)
            {
                // For argument errors the full command line is logged, because the exception
                // message names only the first rejected argument.
                if (e is ArgumentException) { logger.Error("All arguments: [" + String.Join(", ", args) + "]"); }
                if (IsMainGaltalixBrowserProcess(args))
                {
                    logger.Error(e, "Stopped GaltalixBrowser process for user because of exception");
                }
                else
                {
                    logger.Error($"Subprocess exiting due to following exception : {e}");
                }
                // A failure returns 1, as the argument checks above do, so callers can tell it apart.
                return 1;
            }
            finally
            {
                CefSharp.Cef.Shutdown();
                if (IsMainGaltalixBrowserProcess(args))
                {
                    // The user id is pushed again because the normal path cleared the scope above,
                    // and the exception path may have failed before it was ever set.
                    NLog.ScopeContext.PushProperty("userId", args[0] ?? "");
                    logger.Info("Stopping GaltalixBrowser process for user");
                    SumoLogger.CustomLogger.RemoveProcessAssociatedLogUser(GaltalixCommon.Models.CommonConstants.GALTALIX_BROWSER_PROCESS_NAME);
                    NLog.ScopeContext.Clear();
                }
                // NLog shuts down last so that the entries above are flushed before the process
                // exits.
                NLog.LogManager.Shutdown();
            }
        }

        /// <summary>
        /// CEF starts each subprocess it launches with a --type switch, so any argument starting
        /// with --type marks a subprocess.
        /// </summary>
        private static bool IsMainGaltalixBrowserProcess(string[] args)
        {
            return !args.Any(arg => arg.StartsWith("--type"));
        }

        /// <summary>
        /// Returns the arguments in their original order when all pass, and throws
        /// ArgumentException at the first one that fails. A single argument is the main process's
        /// user id and must match the id pattern; a lone subprocess argument yields an empty list.
        /// Longer command lines are checked one argument at a time, by switch name.
        /// </summary>
        private static List<string> BuildCommandLineArgs(string[] args)
        {
            List<string> commandLineArgList = new List<string>();
            if (args.Length == 1)
            {
                if (IsMainGaltalixBrowserProcess(args))
                {
                    if (!CommandLineParser.IsValidUserId(args[0])) {
                        logger.Error("Invalid user id passed in command line : " + args[0]);
                        throw new ArgumentException("Invalid user id passed in command line : " + args[0]);
                    }
                    commandLineArgList.Add(args[0]);
                }
                return commandLineArgList;
            }
            foreach (string argument in args)
            {
                // Null means the argument starts with neither -- nor /, so a bare value such as a
                // user id is rejected among several arguments.
                string argValue = CommandLineParser.GetArgumentValue(argument);
                if (argValue == null) {
                    logger.Error("Argument format is wrong : " + argument);
                    throw new ArgumentException("Argument format is wrong : " + argument);
                }
                if (argument.StartsWith("--type"))
                {
                    if (!CommandLineParser.IsValidSubProcessType(argValue))
                    {
                        logger.Error("Invalid Sub Process type : " + argument);
                        throw new ArgumentException("Invalid Sub Process type");
                    }
                }
                else 
                { 
                    // These switches need a value made of letters, digits and underscores, or a
                    // plain number. For example, --device-scale-factor=1.25 and /prefetch:5 pass,
                    // while a value with a space or a backslash fails.
                    if (argument.StartsWith("/prefetch") || argument.StartsWith("--device-scale-factor") ||
                    argument.StartsWith("--gpu-device-id") || argument.StartsWith("--host-process-id") ||
                    argument.StartsWith("--mojo-platform-channel-handle") || argument.StartsWith("--gpu-vendor-id")||
                    argument.StartsWith("--launch-time-ticks") || argument.StartsWith("--num-raster-threads") ||
                    argument.StartsWith("--gpu-sub-system-id") || argument.StartsWith("--gpu-revision") ||
                    argument.StartsWith("--use-gl") || argument.StartsWith("--service-sandbox-type"))
                    {
                        if (!CommandLineParser.IsSanitizedInput(argValue))
                        {
                            logger.Error("Invalid command line argument passed : " + argument);
                            throw new ArgumentException("Invalid command line argument passed : " + argument);
                        } 
                    }
                    
                    if (argument.StartsWith("--user-data-dir") || argument.StartsWith("--log-file"))
                    {
                        if (argValue.Any(chr => Path.GetInvalidPathChars().Contains(chr)))
                        {
                            logger.Error("Invalid command line argument (file path) passed : " + argument);
                            throw new ArgumentException("Invalid command line argument (file path) passed : " + argument);
                        }
                    }
                    // A bare --disable-features has no =, so its value is the whole argument and
                    // the check is skipped. With a value, it passes when at least one
                    // comma-separated name is sanitized, so A,B-C passes because of A.
                    if (argument.StartsWith("--disable-features") && !argument.Equals(argValue)) 
                    {
                        if (!argValue.Split(',').Any(str => CommandLineParser.IsSanitizedInput(str)))
                        {
                            logger.Error("Invalid command line argument passed : " + argument);
                            throw new ArgumentException("Invalid command line argument passed : " + argument);
                        }
                    }
                    // The value only has to contain mojom somewhere, as in
                    // network.mojom.NetworkService.
                    if (argument.StartsWith("--utility-sub-type") && !argValue.Contains("mojom"))
                    {
                        logger.Error("Invalid utility type : " + argument);
                        throw new ArgumentException("Invalid utility type : " + argument);
                    }
                }
                
                commandLineArgList.Add(argument);
            }
            //To stop the process execution if one of the command line arguments is corrupted
            if (!args.SequenceEqual(commandLineArgList))
            {
                logger.Error("Some of the arguments are not sanitized : " + string.Join(',', args.Except(commandLineArgList).ToArray()));
                throw new Exception("Some of the arguments are not sanitized : " + string.Join(',', args.Except(commandLineArgList).ToArray()));
            }
            return commandLineArgList;
        }
    }
}
