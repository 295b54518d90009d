using GaltalixCommon.Models;
using GalneRen.Services;
using Newtonsoft.Json;

namespace GalneRen.Models;

public class GaltalixMetrics
{
    private static GaltalixMetrics instance;

    [JsonProperty("osVersion")] public string osVersion { get; }
    [JsonProperty("osBuildNumber")] public int osBuildNumber { get; }
    [JsonProperty("galtalixVersion")] public string galtalixVersion { get; }
    [JsonProperty("communicationMode")] public string communicationMode { get; }
    [JsonProperty("architecture")] public string architecture { get; }


    /// <summary>
    /// Builds its own WindowsRegistry rather than taking one as an argument, and fills every field
    /// once. All values are fixed for the life of the cached instance, so OS or mode changes after
    /// the first call are not reflected.
    /// </summary>
    private GaltalixMetrics()
    {
        var windowsRegistry = new WindowsRegistry();
        osVersion = GaltalixMetricsService.GetFriendlyOsName(windowsRegistry);
        osBuildNumber = GaltalixMetricsService.GetWindowsBuildNumber(windowsRegistry);
        galtalixVersion = GaltalixCommon.Models.Version.GetInstance().galtalixVersion;
        communicationMode = GaltalixMetricsService.GetCommunicationMode();
        architecture = GaltalixMetricsService.GetArchitecture();
    }

    /// <summary>
    /// The first call runs the constructor and every helper it calls. Later calls return the same
    /// object.
    /// </summary>
    public static GaltalixMetrics GetInstance()
    {
        if (instance == null)
        {
            instance = new GaltalixMetrics();
        }

        return instance;
    }
}
