// Stand-in for CefSharp (the Chromium engine), which no registry here serves: only the types and
// members GaltalixBrowser calls. See ChromiumWebBrowser for what the stand-in browser does.
namespace CefSharp
{
    public enum LogSeverity
    {
        Default,
        Verbose,
        Disable
    }

    public enum CefTerminationStatus
    {
        AbnormalTermination,
        ProcessWasKilled,
        ProcessCrashed
    }

    public class CommandLineArgDictionary : Dictionary<string, string>
    {
        public void Add(string name) => Add(name, "1");
    }

    public class CefSettings
    {
        public string CachePath { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public string LogFile { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public CommandLineArgDictionary CefCommandLineArgs { get; } = new CommandLineArgDictionary();
    }

    public static class Cef
    {
        private static readonly object logLock = new object();
        private static CefSettings settings = new CefSettings();

        public static bool Initialize(CefSettings cefSettings, bool performDependencyCheck)
        {
            settings = cefSettings;
            return true;
        }

        public static void Shutdown()
        {
        }

        public static int GetExitCode() => 0;

        /// <summary>
        /// Page console messages go to the settings' log file, as CEF writes them, unless logging is disabled.
        /// </summary>
        internal static void WriteConsoleMessage(string message, string source)
        {
            if (settings.LogSeverity == LogSeverity.Disable || string.IsNullOrEmpty(settings.LogFile)) return;
            lock (logLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settings.LogFile));
                File.AppendAllText(settings.LogFile, $"[{DateTime.Now:MMdd/HHmmss.fff}:INFO:CONSOLE] \"{message}\", source: {source}{Environment.NewLine}");
            }
        }
    }

    public interface IWebBrowser
    {
        string Address { get; }
    }

    public interface IBrowser
    {
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; }

        public LoadingStateChangedEventArgs(bool isLoading) => IsLoading = isLoading;
    }
}

namespace CefSharp.BrowserSubprocess
{
    public static class SelfHost
    {
        /// <summary>
        /// -1 for the main process, which goes on; a subprocess (a --type argument) has nothing to run here.
        /// </summary>
        public static int Main(string[] args) => args.Any(arg => arg.StartsWith("--type")) ? 0 : -1;
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler
    {
        /// <summary>
        /// The stand-in has no renderer process, so it never calls this.
        /// </summary>
        protected virtual void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage)
        {
        }
    }
}
