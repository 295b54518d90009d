/*
 * Static, stateless checks that ProcessMain applies to each command-line argument, comparing
 * values against fixed patterns or a fixed list before anything reaches CEF.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GaltalixBrowser.Services
{
    public static class CommandLineParser
    {
        /// <summary>
        /// Returns the text after the last = for -- switches and after the last : for / switches,
        /// or null for anything else. For example, --type=renderer gives renderer, while
        /// --disable-gpu, which has no =, comes back unchanged.
        /// </summary>
        public static string GetArgumentValue(string argument)
        {
            bool isDoubleDash = argument.StartsWith("--");
            if (!isDoubleDash && !argument.StartsWith("/")) return null;
            return isDoubleDash ? argument.Split('=').Last() : argument.Split(':').Last();
        }

        public static bool IsValidUserId(string arg)
        {
            // The pattern is anchored, so the whole argument must be the id. For example,
            // "x12345678-abcd-abcd-abcd-123456789012y" fails.
            var uuidRegex = new Regex("^[a-zA-Z0-9]{8}\\-[a-zA-Z0-9]{4}\\-[a-zA-Z0-9]{4}\\-[a-zA-Z0-9]{4}\\-[a-zA-Z0-9]{12}$");
            return uuidRegex.IsMatch(arg);
        }
        public static bool IsSanitizedInput(string arg)
        {
            var sanitizedFlagRegex = new Regex("^[a-zA-Z0-9_]+$");
            // Also accepts numbers in invariant format, such as 1.5 or -2. Empty text fails both
            // tests.
            return sanitizedFlagRegex.IsMatch(arg) || double.TryParse(arg, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
        }

        public static bool IsValidSubProcessType(string argument)
        {
            if (argument != "renderer" && argument != "gpu-process" && argument != "utility" && argument != "crashpad-handler") return false;
            return true;
        }
    }
}
