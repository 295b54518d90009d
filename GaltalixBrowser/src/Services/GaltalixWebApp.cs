/*
 * Hosts the off-screen Chromium browser that loads the galtalix-webapp page and drives it through
 * JavaScript. The static Load either runs a CEF subprocess or configures and initializes CEF for
 * the main process. GetInstance(domain) creates one browser per process, pointed at the domain and
 * the configured branch. The instance methods then call functions on
 * window.SelrebexCloudBackgroundAssistant to set auth data, disconnect the WebRTC SDK and check
 * whether a user's SDK instance exists. A nested request handler logs renderer crashes, and a
 * screens object is given to page script when it asks for it.
 */
using CefSharp;
using CefSharp.BrowserSubprocess;
using CefSharp.Handler;
using CefSharp.JavascriptBinding;
using CefSharp.OffScreen;
using GaltalixBrowser.Models;
using GaltalixCommon.Models;
using GaltalixCommon.Services;
using Newtonsoft.Json;
using NLog;
using System.Diagnostics;

namespace GaltalixBrowser.Services
{
    public class GaltalixWebApp
    {

        /// <summary>
        /// The single shared instance, which stays null until GetInstance(domain) is first called.
        /// </summary>
        private static GaltalixWebApp galtalixWebApp;
        private string domain;
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private CefSharp.OffScreen.ChromiumWebBrowser browser;
        private bool isAuthLoading;
        /// <summary>
        /// The latest auth script. The load handler that SetAuthData adds reads this field each
        /// time it fires, not a copy captured when it subscribed.
        /// </summary>
        private string authDataScript;
        private static readonly Configurations configurations = GaltalixCommon.Services.Configurations.GetInstance();
        public string Domain { get { return this.domain; } set { this.domain = value; } }
        public CefSharp.OffScreen.ChromiumWebBrowser Browser { get { return this.browser; } set { this.browser = value; } }
        public bool IsAuthLoading { get { return this.isAuthLoading; } set { this.isAuthLoading = value; } }

        /// <summary>
        /// Logs a renderer termination along with the page address; all other request handling
        /// keeps the RequestHandler defaults.
        /// </summary>
        private sealed class GaltalixWebAppRequestHandler : RequestHandler
        {
            private static readonly NLog.Logger requestLogger = LogManager.GetCurrentClassLogger();

            protected override void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage)
            {
                var address = chromiumWebBrowser.Address ?? "(no address)";
                requestLogger.Error(
                    $"GaltalixBrowser renderer process terminated. Address={address}, TerminationStatus={status}, ErrorCode={errorCode}, ErrorMessage={errorMessage ?? string.Empty}");
            }
        }

        public GaltalixWebApp(string domain)
        {
            this.Domain = domain;
            string branch = configurations.GaltalixBrowserGaltalixWebAppBranch;
            string url = "https://" + domain + "/galtalix-webapp/" + branch;
            this.Browser = this.Create(url);
        }

        /// <summary>
        /// Creates the instance on the first call only; later calls return that instance and ignore
        /// their domain argument.
        /// </summary>
        public static GaltalixWebApp GetInstance(string domain)
        {
            if (galtalixWebApp == null)
            {
                galtalixWebApp = new GaltalixWebApp(domain);
            }
            return galtalixWebApp;
        }
        public static GaltalixWebApp GetInstance()
        {
            return galtalixWebApp;
        }

        /// <summary>
        /// In a CEF subprocess, SelfHost.Main runs that subprocess and its non-negative exit code
        /// is returned straight away. In the main process it returns a negative value, and Load
        /// goes on to configure and initialize CEF, then either returns 0 or throws.
        /// </summary>
        public static int Load(string[] args)
        {
            //Opportunity for browser process to exit before initializing CEF. 
            //CEF will launch the subprocesses e.g. gpuprocess, renderprocess, etc through SelfHost.
            int exitcode = SelfHost.Main(args);
            logger.Debug($"Self host exit code: {exitcode}");
            if (exitcode >= 0) { return exitcode; }

            var userId = Environment.GetEnvironmentVariable(CommonConstants.GALTALIX_USERID);

            var enableConsoleLogging = configurations.GaltalixBrowserConsoleLogs;
            // Any value other than Verbose, including a missing one, maps to Default.
            LogSeverity consoleLogSeverity = configurations.GaltalixBrowserConsoleLogLevel switch
            {
                "Verbose" => LogSeverity.Verbose,
                "Default" => LogSeverity.Default,
                _ => LogSeverity.Default
            };
            var proxyServer = configurations.ProxyServer;


            // The cache folder name joins the user id with a timestamp down to milliseconds, so
            // each start gets a fresh folder. BrowserSubprocessPath is this same executable, which
            // is why Main has to handle --type launches. Console logging is off unless
            // configuration enables it.
            var settings = new CefSettings()
            {
                //Cache path
                CachePath = System.IO.Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), $"{CommonConstants.GALTALIX_BROWSER_CACHE_FOLDER}\\{userId}-{DateTime.Now:yyyyMMddHHmmssfff}"),
                BrowserSubprocessPath = Environment.ProcessPath,
                LogFile = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), "logs\\GaltalixBrowser-" + userId + "-console.log"),
                
                LogSeverity = enableConsoleLogging ? consoleLogSeverity : LogSeverity.Disable
            };
            // GPU work is disabled and any remaining GPU process runs inside the browser process;
            // enable-media-stream allows media capture for the page.
            settings.CefCommandLineArgs.Add("disable-gpu");
            settings.CefCommandLineArgs.Add("in-process-gpu");
            settings.CefCommandLineArgs.Add("enable-media-stream");

            settings.CefCommandLineArgs.Add("force-fieldtrials", "WebRTC-VideoEncoderSettings/encoder_thread_limit:3");
            
            if (!string.IsNullOrWhiteSpace(proxyServer))
            {
                settings.CefCommandLineArgs.Add("proxy-server", proxyServer);
            }
            if (GaltalixCommon.Services.ProcessEnvironment.IsRunningFromVisualStudio())
            {
                settings.CefCommandLineArgs.Add("do-not-de-elevate");
                settings.CefCommandLineArgs.Add("disable-extensions");
            }
            logger.Debug("Initializing CEF");

            // The second argument turns on the CefSharp dependency check. A false result throws
            // InvalidOperationException carrying CEF's exit code, which Main catches and turns
            // into exit code 1.
            bool success = Cef.Initialize(settings, true);
            logger.Debug($"CEF initialization result = {success}");
            if (!success)
            {
                var code = Cef.GetExitCode();
                logger.Debug($"CEF initialization failed. Exit code = {code}");
                throw new InvalidOperationException($"CEF initialization failed with exit code: {code}");
            }
            return 0;
        }

        public CefSharp.OffScreen.ChromiumWebBrowser Create(string url)
        {
            
            logger.Debug($"Creating ChromiumWebBrowser for url = " + url);
            this.Browser = new CefSharp.OffScreen.ChromiumWebBrowser(url);

            this.Browser.RequestHandler = new GaltalixWebAppRequestHandler();
            // ResolveObject fires when page script asks for a bound object that is not yet
            // registered, and only the name screens gets an answer. Its DisplayDevices members
            // appear in camelCase, so a .NET method GetAll would be called as getAll in
            // JavaScript.
            this.Browser.JavascriptObjectRepository.ResolveObject += (sender, e) =>
            {
                var repo = e.ObjectRepository;
                if (e.ObjectName == "screens")
                {
                    repo.NameConverter = new CamelCaseJavascriptNameConverter();
                    repo.Register("screens", new DisplayDevices(), options: BindingOptions.DefaultBinder);
                }
            };

            this.Browser.JavascriptObjectRepository.ObjectBoundInJavascript += (sender, e) =>
            {
                logger.Debug("Object " + e.ObjectName + " was bound successfully.");
            };

            this.Browser.BrowserInitialized += (sender, args) => {
                
            };
            return this.Browser;
        }

        /// <summary>
        /// Sets IsAuthLoading to true first; it goes back to false when the script call finishes or
        /// when this method catches an exception. JsonConvert.ToString writes each value as a
        /// single-quoted JavaScript string and escapes quotes, so a jwt of a'b becomes 'a\'b'.
        /// </summary>
        public void SetAuthData(string jwt, string environment, string userId, string galtalixVersion,bool firstTime = false)
        {
            logger.Debug("Setting auth in galtalix-webapp");
            IsAuthLoading = true;
            string script = $"window.SelrebexCloudBackgroundAssistant.setAuthData({JsonConvert.ToString(jwt, '\'')}, {JsonConvert.ToString(environment, '\'')}, {JsonConvert.ToString(userId, '\'')}, {JsonConvert.ToString(galtalixVersion, '\'')});";
            authDataScript = script;
            try
            {
                // The first time, the call waits for the page to finish loading. The handler stays,
                // so after every later load, including reloads, it sets the latest auth data again.
                if (firstTime)
                {
                    this.Browser.LoadingStateChanged += (sender, args) =>
                    {
                        if (!args.IsLoading) {
                            InvokeSetAuthDataScript(authDataScript);
                        }
                    };
                }
                else
                {
                    InvokeSetAuthDataScript(script);
                }
            }
            catch (Exception e) 
            {
                // The script itself runs in ExecuteJavaScriptAsync, which logs its own errors, so
                // this catch sees only failures raised while setting up the call.
                IsAuthLoading = false;
                logger.Error($"Exception while setting auth data in GALTALIX WebApp {e}");
            }
        }

        /// <summary>
        /// ExecuteScriptAsync starts the script without waiting for it, so this method returns
        /// before the page acts, and script errors never reach the catch.
        /// </summary>
        public void DisconnectWebrtcSdk(string userId)
        {
            logger.Debug("Disconnecting WebrtcSdk in galtalix-webapp");
            string script = "window.SelrebexCloudBackgroundAssistant.disconnectWebrtcSdk(" + JsonConvert.ToString(userId, '\'') + ");";
            try
            {
                this.Browser.ExecuteScriptAsync(script);
            }
            catch(Exception e)
            {
                logger.Error($"Exception while trying to disconnect WebrtcSdk in GALTALIX WebApp {e}");
            }
        }

        /// <summary>
        /// Evaluates a JavaScript in test of the user id against the instances object. The result
        /// is true only when the page answers true, and false on any failure, timeout or
        /// non-boolean answer.
        /// </summary>
        public bool IsWebrtcSdkActive(string userId)
        {
            string script = JsonConvert.ToString(userId, '\'') + " in window.SelrebexCloudBackgroundAssistant.instances";
            bool result = false;
            try
            {
                result = ExecuteJavaScriptAsyncWithResult(script);
                if (!result) { 
                    logger.Info("WebrtcSdk is not active for " + userId);
                }
            }
            catch (Exception e)
            {
                logger.Error($"Exception while checking for active WebRTC SDK {e}");
            }
            return result;
        }

        /// <summary>
        /// Blocks the calling thread until the evaluation finishes or its 30-second timeout passes.
        /// A null response or null Result gives false. A non-boolean Result makes the cast throw,
        /// which is caught and logged and also gives false.
        /// </summary>
        private bool ExecuteJavaScriptAsyncWithResult(string script)
        {
            try
            {
                if (this.Browser.CanExecuteJavascriptInMainFrame)
                {
                    var task = this.Browser.EvaluateScriptAsync(script, TimeSpan.FromSeconds(30));
                    task.Wait(); 
                    JavascriptResponse response = task.Result;
                    return response != null && response.Result != null && (bool)response.Result;
                }
                else
                {
                    logger.Error("Cannot execute javascript in main frame");
                }
            }
            catch (Exception e)
            {
                logger.Error($"Exception while executing javascript {e}");
            }
            return false;
        }

        /// <summary>
        /// Runs the same evaluation without reading the result. Errors are only logged, so awaiting
        /// this never throws, and InvokeSetAuthDataScript always clears isAuthLoading afterwards,
        /// even when the frame could not run the script.
        /// </summary>
        private async Task ExecuteJavaScriptAsync(string script)
        {
            try
            {
                if (this.Browser.CanExecuteJavascriptInMainFrame)
                {
                    await this.Browser.EvaluateScriptAsync(script, TimeSpan.FromSeconds(30));
                }
                else 
                {
                    logger.Error("Cannot execute javascript in main frame");
                }
            } 
            catch (Exception e)
            {
                logger.Error($"Exception while executing javascript {e}");
            }
           
        }

        private async Task InvokeSetAuthDataScript(string script)
        {
            await ExecuteJavaScriptAsync(script);
            isAuthLoading = false;
        }
    }
}
