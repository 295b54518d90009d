/*
 * Creates HttpClient instances that go through the proxy named in Configurations when one is set.
 * It also posts JSON bodies to absolute URLs, reporting the outcome as a boolean instead of
 * throwing.
 */
using NLog;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace GaltalixCommon.Services
{
    public class HttpClientService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A relative path: ApiPost builds new Uri(path), which rejects relative strings, so this
        /// must be combined with a base address first or the post returns false.
        /// </summary>
        public static readonly string NEWRELIC_INSIGHTS_API = "api/v2/diagnostics/newrelic/insights/backgroundassistant";

        public static HttpClient CreateHttpClient()
        {
            string configProxyServer = Configurations.GetInstance().ProxyServer;
            HttpClientHandler customHttpClientHandler = null;
            WebProxy webProxy = new WebProxy();

            if (!String.IsNullOrWhiteSpace(configProxyServer))
            {
                webProxy.Address = new Uri("http://" + configProxyServer);
            }

            if (webProxy.Address != null)
            {
                customHttpClientHandler = new HttpClientHandler() { UseProxy = true, Proxy = webProxy };
            }
            
            if(customHttpClientHandler != null)
            {
                return new HttpClient(customHttpClientHandler);
            }
          
            return new HttpClient();
        }

        /// <summary>
        /// Any failure, including a bad URI, a network error or a non-success status raised by
        /// EnsureSuccessStatusCode, is logged with the serialized body and turned into false.
        /// </summary>
        public async static Task<bool> ApiPost(HttpClient httpClient, string path, object requestBody)
        {
            try
            {
                HttpResponseMessage response = await httpClient.PostAsJsonAsync(new Uri(path), requestBody);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                logger.Error($"Failed to post to api {path} with request body {JsonSerializer.Serialize(requestBody)}, facing exception {e}");
                return false;
            }

            logger.Debug("Posted successfully to api " + path + " with request body " + JsonSerializer.Serialize(requestBody));

            return true;
        }
    }
}
