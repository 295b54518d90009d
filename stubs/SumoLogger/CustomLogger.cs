// Stand-in for the maker's Sumo Logic upload library (no registry serves it). It keeps the calls the
// programs make and does the work on this machine: the log events that would be uploaded are written,
// every LogInterval seconds, to logs/sumo-<process>.log beside the executable instead of a collector.
using System.Collections.Concurrent;
using NLog;
using NLog.Targets;

namespace SumoLogger
{
    public static class CustomLogger
    {
        private static readonly ConcurrentDictionary<string, string> usersByProcess = new ConcurrentDictionary<string, string>();
        private static int logIntervalSeconds = 60;
        private static string galtalixVersion = string.Empty;

        public static void SetLogInterval(int seconds) => logIntervalSeconds = seconds;

        public static void SetGaltalixVersion(string version) => galtalixVersion = version;

        /// <summary>
        /// Sends the process's log events to the would-be upload. The stand-in uploads nothing, so the
        /// proxy and the user-record lifetime go unused.
        /// </summary>
        public static void UpdateConfig(string configName, string processName, string proxyServer, int userRecordDays)
        {
            var target = new UploadTarget(processName, TimeSpan.FromSeconds(logIntervalSeconds)) { Name = "sumo-" + configName };
            LogManager.Configuration ??= new NLog.Config.LoggingConfiguration();
            LogManager.Configuration.AddRuleForAllLevels(target);
            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Tags the process's uploads with the user; the token is never kept.
        /// </summary>
        public static void SetProcessAssociatedWithUser(string processName, string jwt, string version, string environment, string userId)
        {
            galtalixVersion = version;
            usersByProcess[processName + "|" + userId] = userId + "@" + environment;
        }

        public static void RemoveLogUser(string userId) => RemoveAssociations(key => key.EndsWith("|" + userId));

        public static void RemoveProcessAssociatedLogUser(string processName) => RemoveAssociations(key => key.StartsWith(processName + "|"));

        private static void RemoveAssociations(Func<string, bool> match)
        {
            foreach (string key in usersByProcess.Keys.Where(match))
            {
                usersByProcess.TryRemove(key, out _);
            }
        }

        private sealed class UploadTarget : TargetWithLayout
        {
            private readonly string processName;
            private readonly List<string> pending = new List<string>();
            private readonly HashSet<string> pendingUsers = new HashSet<string>();
            private readonly Timer timer;

            public UploadTarget(string processName, TimeSpan interval)
            {
                this.processName = processName;
                Layout = "${longdate} ${level:uppercase=true} ${logger} [${scopeproperty:userId}] ${message} ${exception}";
                timer = new Timer(_ => Upload(), null, interval, interval);
                // What is still pending goes up as the process ends, however it ends.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Upload();
            }

            protected override void Write(LogEventInfo logEvent)
            {
                lock (pending)
                {
                    pending.Add(RenderLogEvent(Layout, logEvent));
                    pendingUsers.UnionWith(usersByProcess.Where(user => user.Key.StartsWith(processName + "|")).Select(user => user.Value));
                }
            }

            private void Upload()
            {
                string header;
                string[] events;
                lock (pending)
                {
                    if (pending.Count == 0) return;
                    header = $"--- upload {DateTime.UtcNow:O} process={processName} version={galtalixVersion} users={string.Join(",", pendingUsers)} events={pending.Count}";
                    events = pending.ToArray();
                    pending.Clear();
                    pendingUsers.Clear();
                }
                string folder = Path.Combine(AppContext.BaseDirectory, "logs");
                Directory.CreateDirectory(folder);
                File.AppendAllLines(Path.Combine(folder, $"sumo-{processName}.log"), events.Prepend(header));
            }
        }
    }
}
