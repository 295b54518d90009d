/*
 * Reads the version text from version.txt next to the running executable on the first GetInstance
 * call, caches that single instance, and serializes it under the JSON name version.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace GaltalixCommon.Models
{
    public class Version
    {
        private static Version instance = null;
        [JsonProperty("version")] public string galtalixVersion { get; }

        private Version()
        {
            // A missing file throws here, so GetInstance throws as well.
            galtalixVersion = File.ReadAllText(Path.GetDirectoryName(Environment.ProcessPath) + "\\version.txt");
        }

        public static Version GetInstance()
        {
            if (instance == null)
            {
                instance = new Version();
            }

            return instance;
        }
    }
}
