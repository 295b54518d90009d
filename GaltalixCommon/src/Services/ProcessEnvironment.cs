/*
 * Reports facts about the running process: whether its folder name ends in win-x86 or win-x64, its
 * bitness as an architecture constant, and a version string with that architecture appended in
 * parentheses.
 */
using GaltalixCommon.Models;
using System;
using System.IO;

namespace GaltalixCommon.Services
{
    public static class ProcessEnvironment
    {
        public static bool IsRunningFromVisualStudio(string? processPath = null)
        {
            // A null processPath falls back to the process path; a null result makes this return
            // false, and the suffix check is case-sensitive.
            string? directory = Path.GetDirectoryName(processPath ?? Environment.ProcessPath);
            return directory != null && (directory.EndsWith("win-x86") || directory.EndsWith("win-x64"));
        }

        public static string GetArchitecture()
        {
            return Environment.Is64BitProcess ? CommonConstants.ARCHITECTURE_X64 : CommonConstants.ARCHITECTURE_X86;
        }

        public static string GetVersionWithArchitecture(string version)
        {
            return $"{version} ({GetArchitecture()})";
        }
    }
}
