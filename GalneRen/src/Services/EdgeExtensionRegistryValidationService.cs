/*
 * Checks the machine's Edge ExtensionInstallForcelist policy for the configured extension and
 * compares its update URL with the one expected for this build. Entries in that key are strings of
 * the form "id;updateUrl". FindKeyByExtensionId locates the value whose data starts with the id,
 * the main method splits out the URL, CheckUrlReachability makes a logged GET request to it, and a
 * case-insensitive compare decides the result. Every failure path, including exceptions, returns
 * false.
 */
using Microsoft.Win32;
using NLog;
using GaltalixCommon.Services;
using GalneRen.Interfaces;

namespace GalneRen.Services;

public class EdgeExtensionRegistryValidationService : IEdgeExtensionRegistryValidationService
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    
    /// <summary>
    /// Check if provided expectedUpdateUrl exists in the designated registry key of ms edge extension which is configured by GPO. 
    /// </summary>
    public bool ValidateAndCheckRegistryExtensionUrl(string expectedUpdateUrl, string registryKeyPath, string extensionId)
    {
        try 
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            using var extensionKey = baseKey?.OpenSubKey(registryKeyPath);
            
            // A missing policy key means no forced extensions are configured on this machine, so
            // validation fails early.
            if (extensionKey == null)
            {
                logger.Warn("Edge extension registry key not found - extension may not be configured");
                return false;
            }
            
            // Returns the first value name whose data begins with the id and a semicolon, or null.
            string? matchingKey = FindKeyByExtensionId(extensionKey, extensionId);
            
            if (!string.IsNullOrEmpty(matchingKey))
            {
                string? value = extensionKey.GetValue(matchingKey)?.ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    string[] parts = value.Split(';');
                    string? actualUpdateUrl = parts.Length > 1 ? parts[1] : null;
                    
                    if (!string.IsNullOrEmpty(actualUpdateUrl))
                    {
                        // Testing if configured url is reachable
                        CheckUrlReachability(actualUpdateUrl);
                        
                        // Comparing actualUpdateUrl(configured via GPO) against expectedupdateUrl(associated to galtalix version)
                        if (actualUpdateUrl.Equals(expectedUpdateUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            logger.Info("GALTALIX is configured with expected Edge extension update URL");
                            return true;
                        }
                        else
                        {
                            logger.Warn($"Different Edge extension update URL is configured than associated GALTALIX version. Registry: {actualUpdateUrl}, Expected: {expectedUpdateUrl}");
                            return false;
                        }
                    }
                }
            }
            else
            {
                logger.Warn("Edge extension not found in registry");
            }
            
            return false;
        }
        catch (Exception ex)
        {
            logger.Error("Error validating registry of Edge extension URL: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only logs the outcome; the result never changes what ValidateAndCheckRegistryExtensionUrl
    /// returns. The request blocks through .Result, and any exception, such as a failed connection,
    /// is caught here.
    /// </summary>
    private void CheckUrlReachability(string url)
    {
        try
        {
            using HttpClient client = HttpClientService.CreateHttpClient();
            var response = client.GetAsync(url).Result;
            if (response.IsSuccessStatusCode)
            {
                logger.Info($"Edge extension update URL is reachable: " + url);
            }
            else
            {
                logger.Error($"Edge extension update URL returned status {response.StatusCode}: " + url);
            }
        }
        catch (Exception ex)
        {
            logger.Error("Edge extension update URL is not reachable: " + url + ". Error: " + ex.Message);
        }
    }

    private string? FindKeyByExtensionId(RegistryKey key, string extensionId)
    {
        foreach (string valueName in key.GetValueNames())
        {
            string? value = key.GetValue(valueName)?.ToString();
            // The trailing semicolon in the prefix keeps an id from matching a longer id that
            // merely starts with it.
            if (!string.IsNullOrEmpty(value) && value.StartsWith($"{extensionId};"))
            {
                return valueName;
            }
        }
        return null;
    }
}
