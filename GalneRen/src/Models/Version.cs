/*
 * Lazily creates one shared Version holding the full text of version.txt beside the executable,
 * serialized under the JSON name "version".
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace GalneRen.Models;

public class Version
{
    private static Version instance;

    [JsonProperty("version")]
    public string galtalixVersion { get; }

    Version()
    {
        string exeDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        galtalixVersion = File.ReadAllText(exeDirectory + "\\version.txt");
    }
    /// <summary>
    /// Only the first call reads the file, so later edits to it are not seen.
    /// </summary>
    public static Version GetInstance()
    {
        if (instance == null)
        {
            instance = new Version();
        }

        return instance;
    }
}
