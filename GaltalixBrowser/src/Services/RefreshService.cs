/*
 * Polls the web app's version on a timer and asks the embedded browser to reload when the version
 * or build number changes. StartAsync schedules DoWork, which keeps the last seen version and
 * build in instance fields and compares each new fetch against them. StopAsync halts the timer and
 * Dispose releases it.
 */
using GaltalixCommon.Services;
using Microsoft.Extensions.Hosting;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GaltalixBrowser.Services
{
    public class RefreshService : IHostedService, IDisposable
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private Timer _timer;
        private string _webappVersion;
        private string _buildNumber;

        private static readonly int DELAYED_FETCH_MINUTES = 2;

        public RefreshService()
        {
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            ScopeContext.PushProperty("userId", PipeClientMessageService.UserId ?? "");
            int refreshIntervalInMinute = GaltalixCommon.Services.Configurations.GetInstance().GaltalixBrowserRefreshInterval;
            _logger.Info($"RefreshService has started with refresh interval of {refreshIntervalInMinute} minutes");

            // Times are in milliseconds: the first check runs after 120000 ms (2 minutes), then
            // repeats every configured interval, e.g. 10 minutes gives 600000 ms.
            _timer = new Timer(DoWork, null, (DELAYED_FETCH_MINUTES * 60 * 1000), (refreshIntervalInMinute * 60 * 1000));
            ScopeContext.Clear();
            return Task.CompletedTask;
        }

        private void DoWork(object state)
        {
            ScopeContext.PushProperty("userId", PipeClientMessageService.UserId ?? "");
            GaltalixWebApp galtalixWebApp = GaltalixWebApp.GetInstance();
            if (galtalixWebApp != null)
            {
                dynamic jsonResponse = GaltalixWebAppVersion.fetch(galtalixWebApp.Domain);
                var version = (string)jsonResponse?["version"];
                var buildNumber = (string)jsonResponse?["build"];
                _logger.Info($"Fetched the webapp version: {version}-{buildNumber}");
                // A missing version leaves the stored values untouched, so the next tick compares
                // against the same baseline.
                if (version == null)
                {
                    _logger.Info("Could not fetch webapp version. Will retry in the next refresh");
                    return;
                }

                // The first successful fetch only records a baseline and never triggers a reload.
                if (_webappVersion == null && _buildNumber == null)
                {
                    _webappVersion = version;
                    _buildNumber = buildNumber;
                }
                else if (!String.Equals(version, _webappVersion, StringComparison.OrdinalIgnoreCase)
                        || !String.Equals(buildNumber, _buildNumber, StringComparison.OrdinalIgnoreCase))
                {
                    if (galtalixWebApp.Browser != null)
                    {
                        galtalixWebApp.Browser.ExecuteScriptAsync($"window.SelrebexCloudBackgroundAssistant.reloadWebapp();");
                        _logger.Info("Found a new version of webapp, it will be reloaded when there is no active screen recording");
                    }
                    // The stored values update even without a browser, so a missed reload for this
                    // version is not retried later.
                    _webappVersion = version;
                    _buildNumber = buildNumber;
                }
            }
            ScopeContext.Clear();
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            ScopeContext.PushProperty("userId", PipeClientMessageService.UserId ?? "");
            _logger.Info("RefreshService has ended");
            // Infinite due time stops further callbacks but keeps the timer object until Dispose.
            _timer?.Change(Timeout.Infinite, 0);
            ScopeContext.Clear();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
