/*
 * Reports environment details as strings: a short Windows name built from the registry product
 * name and build number, the communication mode reduced to one of two constants, and the process
 * architecture. GetFriendlyOsName reads both registry values first, so the build number can also
 * appear in its fallback strings. All members are static and keep no state, and the registry
 * source is passed in by the caller.
 */
using GaltalixCommon.Services;
using GaltalixCommon.Models;
using GalneRen.Interfaces;
using Microsoft.AspNetCore.Mvc;
using NLog;

namespace GalneRen.Services;

public class GaltalixMetricsService
{
    static readonly string INSTALLATION_TYPE_CLIENT = "Client";
    static readonly string INSTALLATION_TYPE_SERVER = "Server";

    /// <summary>
    /// Builds a short OS name from ProductName. For example, "Windows Server 2012 R2 Datacenter"
    /// keeps four words, "Windows Server 2012 R2".
    /// </summary>
    public static string GetFriendlyOsName(IWindowsRegistry windowsRegistry)
    {
        string? productName = windowsRegistry.GetWindowsProductName();
        int buildNumber = GetWindowsBuildNumber(windowsRegistry);
        if (string.IsNullOrEmpty(productName))
        {
            // A null or empty product name yields, for example, "Not found - 19045".
            return $"Not found - {buildNumber}";
        }

        string friendlyName;
        // Split is on single spaces, and Take stops at the end of the array, so a name with fewer
        // words than the count keeps all of them.
        string[] splitParts = productName.Split(' ');
        if (productName.StartsWith("Windows Server", StringComparison.OrdinalIgnoreCase))
        {
            if (productName.Contains("R2", StringComparison.OrdinalIgnoreCase))
            {
                friendlyName = string.Join(" ", splitParts.Take(4));
            }
            else
            {
                friendlyName = string.Join(" ", splitParts.Take(3));
            }
        }
        else if (productName.StartsWith("Windows", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "Windows 10 Pro" keeps two words, "Windows 10".
            friendlyName = string.Join(" ", splitParts.Take(2));
        }
        else
        {
            // Names not starting with "Windows" skip the Windows 11 check and keep the full
            // product name.
            return $"Unknown - {productName} {buildNumber}";
        }

        if (friendlyName.Equals("Windows 10", StringComparison.OrdinalIgnoreCase))
        {
            // Windows 11 still reports "Windows 10" in ProductName, so build 22000 or higher is
            // treated as 11. Build 19045 stays 10.
            if (buildNumber >= 22000)
            {
                return "Windows 11";
            }
            else
            {
                return "Windows 10";
            }
        }
        return friendlyName;
    }

    public static string GetCommunicationMode()
    {
        string communicationMode = Configurations.GetInstance().CommunicationMode;
        // Case is ignored, as GaltalixServer.Start does when it picks the server.
        if(communicationMode.Equals(CommonConstants.EDGE_EXTENSION_MODE, StringComparison.InvariantCultureIgnoreCase))
        {
            return CommonConstants.EDGE_EXTENSION_MODE;
        }
        // Any value other than the edge mode, in any letter case, maps to loopback mode.
        return CommonConstants.LOOPBACK_MODE;
    }

    public static int GetWindowsBuildNumber(IWindowsRegistry windowsRegistry)
    {
       return windowsRegistry.GetWindowsCurrentBuildNumber();
    }
    
    public static string GetArchitecture()
    {
        return Environment.Is64BitProcess ? CommonConstants.ARCHITECTURE_X64 : CommonConstants.ARCHITECTURE_X86;
    }
}
