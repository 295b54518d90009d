using GaltalixCommon.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace GaltalixBrowser.Services
{
    public class GaltalixWebAppVersion
    {
        private static string GaltalixWebappVersionUrl;
        static HttpClient client;
        static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        public static JObject fetch(string domain)
        {
            GaltalixWebappVersionUrl = "https://" + domain + "/galtalix-webapp/deploy-info.json";
            // One HttpClient is created lazily and reused across calls, because the field is
            // static.
            if (client == null)
            {
                client = HttpClientService.CreateHttpClient();
            }
            try //Error handling for requests
            {
                // Calling .Result blocks the thread and wraps failures in an AggregateException.
                // Malformed JSON throws a JsonReaderException.
                return JObject.Parse(client.GetStringAsync(GaltalixWebappVersionUrl).Result);
            }
            catch (Exception e) when (e is TaskCanceledException || e is AggregateException || e is HttpRequestException || e is JsonReaderException)
            {
                logger.Error($"Facing exception while getting galtalix-webapp version {e}");
                // The caller gets null on network failure, timeout or malformed JSON and must check for it.
                return null;
            }
        }
    }
}
