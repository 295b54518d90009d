/*
 * Caches the id read from the registry in a single instance. The first GetInstance call reads it,
 * and later calls return that object and ignore the registry passed in.
 */
using GalneRen.Interfaces;
using Newtonsoft.Json;

namespace GalneRen.Models;

public class GaltalixId
{
    private static GaltalixId instance;

    [JsonProperty("galtalixId")] public string galtalixId { get; }

    private GaltalixId(IWindowsRegistry windowsRegistry)
    {
        galtalixId = windowsRegistry.GetGaltalixId();
    }

    public static GaltalixId GetInstance(IWindowsRegistry windowsRegistry)
    {
        if (instance == null)
        {
            instance = new GaltalixId(windowsRegistry);
        }

        return instance;
    }
}
