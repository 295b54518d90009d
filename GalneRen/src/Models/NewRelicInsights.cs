/*
 * Builds the body {"actions":[{actionName, details}]}, where details is the shared GaltalixMetrics
 * object. Each GetRequestBody call makes a new dictionary and list, but they hold the same cached
 * insight instance.
 */
using Newtonsoft.Json;

namespace GalneRen.Models;

public class NewRelicInsights
{
    private static NewRelicInsights instance;
    [JsonProperty("actionName")] public string actionName { get; }
    [JsonProperty("details")] public GaltalixMetrics details { get; }

    private NewRelicInsights()
    {
        actionName = "SelrebexCloudBackgroundAssistant";
        details = GaltalixMetrics.GetInstance();
    }

    private static NewRelicInsights GetInstance()
    {
        if (instance == null)
        {
            instance = new NewRelicInsights();
        }

        return instance;
    }

    public static Dictionary<string, List<NewRelicInsights>> GetRequestBody()
    {
        var body = new Dictionary<string, List<NewRelicInsights>>();
        body.Add("actions", new List<NewRelicInsights> { GetInstance() });
        return body;
    }
}
