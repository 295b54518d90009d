/*
 * Holds application settings as a lazily created singleton. GetInstance builds an instance with
 * defaults, then LoadConfigFromFile overlays values from appsettings.json in the application base
 * directory and from environment variables. Each setting is checked as it is read. A missing or
 * unparsable boolean, log level or interval is logged as an error and replaced by a default. Blank
 * strings leave empty or default values. Other code, such as HttpClientService, reads the
 * properties after GetInstance returns.
 */
using System;
using System.Collections.Generic;
using NLog;
using Microsoft.Extensions.Configuration;
using GaltalixCommon.Models;

namespace GaltalixCommon.Services
{
    public class Configurations
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once by GetInstance and never cleared, so later edits to the file are not reread in
        /// the same process.
        /// </summary>
        private static Configurations configurations;

        /// <summary>
        /// Read at the start of LoadConfigFromFile to log a notice and to force browser console
        /// logs on; it stays false unless set before that method runs.
        /// </summary>
        public bool IsDebugBuild
        {
            get;
            set;
        }

        public List<string> AllowedOrigins { get; set; }
        public string CommunicationMode { get; set; }
        public string NativeMessagingPipeSecurity { get; set; }
        public bool GaltalixBrowserConsoleLogs { get; set; }
        public string GaltalixBrowserConsoleLogLevel { get; set; }
        public string GaltalixBrowserGaltalixWebAppBranch { get; set; }
        /// <summary>
        /// The constructor gives no default, so this is 0 until LoadConfigFromFile stores a value
        /// between 30 and 600.
        /// </summary>
        public int GaltalixBrowserRefreshInterval { get; set; }
        public bool NetstatOutput { get; set; }
        public string ProxyServer { get; set; }
        public bool UploadToSumo { get ; set; }
        /// <summary>
        /// The constructor gives no default, so this is 0 until LoadConfigFromFile stores a value
        /// between 30 and 600.
        /// </summary>
        public int LogInterval { get; set; }


        /// <summary>
        /// Protected, so instances come from GetInstance or a subclass; these defaults hold until
        /// LoadConfigFromFile overwrites them.
        /// </summary>
        protected Configurations()
        {
            AllowedOrigins = new List<string>();
            CommunicationMode = CommonConstants.LOOPBACK_MODE;
            NativeMessagingPipeSecurity = String.Empty;
            IsDebugBuild = false;
            GaltalixBrowserConsoleLogs = false;
            GaltalixBrowserConsoleLogLevel = "Default";
            GaltalixBrowserGaltalixWebAppBranch = String.Empty;
            NetstatOutput = false;
            ProxyServer= String.Empty;
            UploadToSumo = false;
        }

        public void LoadConfigFromFile(string basePath, string fileName)
        {
            if(IsDebugBuild)
            {
                logger.Info("You are running GALTALIX Debug build...");
            }
        
            // Environment variables are added after the JSON file, so a variable with the same key
            // wins (nested keys use the double-underscore form, e.g.
            // GaltalixBrowser__ConsoleLogging). The JSON file is not optional, so Build throws if
            // it is missing.
            IConfigurationRoot configurationRoot = new ConfigurationBuilder()
                .SetBasePath(basePath)
                .AddJsonFile(fileName)
                .AddEnvironmentVariables()
                .Build();
            

            // One comma-separated string; for example "x , ,y" splits into "x", " ", "y", and
            // after trimming and dropping empties yields x and y.
            string allowedOriginsCommaSeparated = configurationRoot.GetValue<string>("AllowedOrigins");
            AllowedOrigins = new List<string>();
            if (!String.IsNullOrWhiteSpace(allowedOriginsCommaSeparated))
            {
                foreach (string allowedOrigin in allowedOriginsCommaSeparated.Split(","))
                {
                    string trimmedOrigin = allowedOrigin.Trim();
                    if (!String.IsNullOrEmpty(trimmedOrigin))
                    {
                        AllowedOrigins.Add(trimmedOrigin);
                    }
                }
            }

            // Built-in origins from CommonConstants are appended after the configured ones, so
            // they are present even with no setting; duplicates are not removed.
            AllowedOrigins.AddRange(CommonConstants.allowedOriginsList);

            // A missing key yields null, which TryParse rejects, so absence also logs an error and
            // falls back to false; parsing ignores case, so "True" is accepted.
            if (!Boolean.TryParse(configurationRoot.GetValue<string>("GaltalixBrowser:ConsoleLogging"), out bool consoleLoggingConfigValue))
            {
                logger.Error($"Invalid value is configured for GaltalixBrowser.ConsoleLogging. Valid values are true or false. Defaulted to false");
                consoleLoggingConfigValue = false;
            }
            // A debug build turns browser console logs on whatever the setting says.
            GaltalixBrowserConsoleLogs = IsDebugBuild || consoleLoggingConfigValue;

            string[] validGaltalixBrowserLogLevels = new string[] { "Default", "Verbose" };
            string galtalixBrowserConsoleLogLevel = configurationRoot.GetValue<string>("GaltalixBrowser:ConsoleLogLevel");
            // Matching is case-sensitive and a missing key gives null, so "verbose" or no value
            // both become Default.
            if (!Array.Exists(validGaltalixBrowserLogLevels, level => level == galtalixBrowserConsoleLogLevel))
            {
                logger.Error($"Invalid value is configured for GaltalixBrowser.ConsoleLogLevel. Valid values are Default or Verbose. Defaulted to Default");
                galtalixBrowserConsoleLogLevel = "Default";
            }
            GaltalixBrowserConsoleLogLevel = galtalixBrowserConsoleLogLevel;

            string galtalixWebAppBranch = configurationRoot.GetValue<string>("GaltalixBrowser:GaltalixWebAppBranch");
            if (!String.IsNullOrWhiteSpace(galtalixWebAppBranch))
            {
                logger.Info($"Galtalix-WebApp Branch url is configured as - {galtalixWebAppBranch}");
                GaltalixBrowserGaltalixWebAppBranch = galtalixWebAppBranch;
            }
            else
            {
                GaltalixBrowserGaltalixWebAppBranch = String.Empty;
            }

            // Accepted range is 30 to 600 inclusive; for example 20, 601 or "abc" becomes 240,
            // while 30 and 600 are kept.
            if (!Int32.TryParse(configurationRoot.GetValue<string>("GaltalixBrowser:RefreshIntervalInMinutes"), out int galtalixBrowserRefreshInterval) || galtalixBrowserRefreshInterval < 30 || galtalixBrowserRefreshInterval > 600)
            {
                logger.Error($"Invalid value is configured for GaltalixBrowser.RefreshIntervalInMinutes. Valid values are between 30 and 600. Defaulted to 240");
                galtalixBrowserRefreshInterval = 240;
            }
            GaltalixBrowserRefreshInterval = galtalixBrowserRefreshInterval;

            // Unlike the other strings, a blank value keeps the current CommunicationMode rather
            // than resetting it, so the constructor's loopback default survives.
            string configCommunicationMode = configurationRoot.GetValue<string>("GalneRen:CommunicationMode");
            if (!String.IsNullOrWhiteSpace(configCommunicationMode))
            {
                CommunicationMode = configCommunicationMode;
                logger.Info("CommunicationMode is configured with value of " + configCommunicationMode);
            }

            string? nativeMessagingPipeSecurity = configurationRoot.GetValue<string>("GalneRen:NativeMessagingPipeSecurity");
            if (!String.IsNullOrWhiteSpace(nativeMessagingPipeSecurity))
            {
                NativeMessagingPipeSecurity = nativeMessagingPipeSecurity;
                logger.Info($"NativeMessagingPipeSecurity is configured with value of " + nativeMessagingPipeSecurity);
            }
            else
            {
                NativeMessagingPipeSecurity = string.Empty;
            }

            if (!Boolean.TryParse(configurationRoot.GetValue<string>("NetstatOutput"), out bool boolNetstatOutput))
            {
                logger.Error($"Invalid value is configured for NetstatOutput. Valid values are true or false. Defaulted to false");
                boolNetstatOutput = false;
            }
            NetstatOutput = boolNetstatOutput;

            string configProxyServer = configurationRoot.GetValue<string>("ProxySettings:ProxyServer");
            if (!String.IsNullOrWhiteSpace(configProxyServer))
            {
                ProxyServer = configProxyServer;
                logger.Info("ProxyServer is configured with value of " + configProxyServer);
            }
            else
            {
                ProxyServer = string.Empty;
            }

            if (!Boolean.TryParse(configurationRoot.GetValue<string>("SumoLogger:Enable"), out bool boolUploadToSumo))
            {
                logger.Error($"Invalid value is configured for SumoLogger. Valid values are true or false. Defaulted to false");
                boolUploadToSumo = false;
            }
            UploadToSumo = boolUploadToSumo;

            // Same 30 to 600 check as the refresh interval, but the fallback here is 60.
            if (!Int32.TryParse(configurationRoot.GetValue<string>("SumoLogger:LogInterval"), out int logInterval) || logInterval < 30 || logInterval > 600)
            {
                logger.Error($"Invalid value is configured for LogInterval. Valid values are between 30 and 600. Defaulted to 60");
                logInterval = 60;
            }
            LogInterval = logInterval;
        }

        /// <summary>
        /// The first call constructs the instance and loads appsettings.json from the application
        /// base directory; every later call returns that same object without reloading.
        /// </summary>
        public static Configurations GetInstance()
        {
            if (configurations == null)
            {
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                string configFileName = "appsettings.json";

                logger.Info("Loading config from " + configFileName + " from folder " + basePath);

                configurations = new Configurations();
                configurations.LoadConfigFromFile(basePath, configFileName);
            }

            return configurations;
        }
    }
}
