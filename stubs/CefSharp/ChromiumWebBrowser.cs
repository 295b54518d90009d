// Stand-in for CefSharp's off-screen Chromium browser (part of the CefSharp stand-in). It fetches its
// address over HTTPS with the normal certificate checks and runs the page's inline scripts in one Jint
// engine whose global object is also `window`; it renders nothing and runs no other page resources.
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using CefSharp.Handler;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Jint.Runtime.Interop;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace CefSharp.OffScreen
{
    public class ChromiumWebBrowser : IWebBrowser
    {
        private static readonly Regex inlineScript = new Regex(@"<script[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly JsonSerializerOptions camelCase = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        // One caller at a time uses the engine, as the page's single script thread would.
        private readonly SemaphoreSlim engineLock = new SemaphoreSlim(1, 1);
        private Engine engine;

        public string Address { get; }
        public RequestHandler RequestHandler { get; set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public bool CanExecuteJavascriptInMainFrame { get; private set; }

        public event EventHandler BrowserInitialized;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            Task.Run(async () =>
            {
                // Creating the browser takes a moment, so the caller can attach its handlers first.
                await Task.Delay(200);
                BrowserInitialized?.Invoke(this, EventArgs.Empty);
                await LoadAsync();
            });
        }

        /// <summary>
        /// Here the timeout only limits the wait for the engine lock and ends as an unsuccessful
        /// response. In CefSharp the timeout covers the script's own run and cancels the task.
        /// </summary>
        public async Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null)
        {
            if (!await engineLock.WaitAsync(timeout ?? Timeout.InfiniteTimeSpan))
            {
                return new JavascriptResponse { Success = false, Message = "Script evaluation timed out" };
            }
            try
            {
                if (engine == null) throw new InvalidOperationException("No page is loaded");
                return new JavascriptResponse { Success = true, Result = engine.Evaluate(script).ToObject() };
            }
            catch (Exception e)
            {
                return new JavascriptResponse { Success = false, Message = e.Message };
            }
            finally
            {
                engineLock.Release();
            }
        }

        public void ExecuteScriptAsync(string script) => _ = EvaluateScriptAsync(script);

        private async Task LoadAsync()
        {
            CanExecuteJavascriptInMainFrame = false;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            string html = string.Empty;
            try
            {
                using var client = new HttpClient();
                html = await client.GetStringAsync(Address);
            }
            catch (Exception e)
            {
                // As a browser showing its error page: the page has no script.
                Cef.WriteConsoleMessage($"Failed to load {Address}: {e.Message}", Address);
            }

            await engineLock.WaitAsync();
            try
            {
                // Each load, including a reload, builds a new engine, so globals and bound objects
                // from the previous page are lost and must be set and bound again.
                engine = CreateEngine();
                foreach (Match script in inlineScript.Matches(html))
                {
                    try
                    {
                        engine.Execute(script.Groups[1].Value);
                    }
                    catch (Exception e)
                    {
                        Cef.WriteConsoleMessage("Uncaught " + e.Message, Address);
                    }
                }
            }
            finally
            {
                engineLock.Release();
            }
            CanExecuteJavascriptInMainFrame = true;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
        }

        private Engine CreateEngine()
        {
            var pageEngine = new Engine(options => options.CatchClrExceptions());
            pageEngine.SetValue("__log", new Action<string>(message => Cef.WriteConsoleMessage(message, Address)));
            pageEngine.SetValue("__reload", new Action(() => Task.Run(LoadAsync)));
            pageEngine.SetValue("__bind", new Action<string>(name => Bind(pageEngine, name)));
            pageEngine.Execute(
                "var window = this;" +
                "var location = { href: " + JsonSerializer.Serialize(Address) + ", reload: function () { __reload(); } };" +
                "var console = { log: function () { __log(Array.prototype.join.call(arguments, ' ')); } };" +
                "console.info = console.warn = console.error = console.log;" +
                "var CefSharp = { BindObjectAsync: function (name) { __bind(name); return Promise.resolve({ Success: true }); } };");
            return pageEngine;
        }

        /// <summary>
        /// Makes the object registered under name the page's global name: each public method under the
        /// name converter's name, its result handed to script as plain JSON data.
        /// </summary>
        private void Bind(Engine pageEngine, string name)
        {
            object bound = JavascriptObjectRepository.Resolve(name);
            if (bound == null) return;
            var converter = JavascriptObjectRepository.NameConverter;
            var jsObject = new JsObject(pageEngine);
            foreach (MethodInfo method in bound.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                string memberName = converter?.ConvertToJavascript(method.Name) ?? method.Name;
                jsObject.Set(memberName, new ClrFunction(pageEngine, memberName, (_, args) =>
                {
                    object result = method.Invoke(bound, BindingFlags.DoNotWrapExceptions, null, args.Select(arg => arg.ToObject()).ToArray(), null);
                    return new JsonParser(pageEngine).Parse(JsonSerializer.Serialize(result, converter != null ? camelCase : null));
                }));
            }
            pageEngine.SetValue(name, jsObject);
            JavascriptObjectRepository.RaiseObjectBound(name);
        }
    }
}
