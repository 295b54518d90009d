/*
 * Reads machine data from HKEY_LOCAL_MACHINE: the product's GaltalixId, which is created as a new
 * GUID when absent, plus the Windows build number and product name. Every public method catches
 * registry errors, logs them and returns a fallback ("" or 0) instead of throwing.
 */
using Microsoft.Win32;
using NLog;
using GalneRen.Interfaces;

namespace GalneRen;

class WindowsRegistry : IWindowsRegistry
{
    private static readonly string GALTALIX_REGISTRY_SUBKEY =
        @"Software\SelrebexCloud\BackgroundAssistant";
    private static readonly string WINDOWS_NT_REGISTRY_PATH = 
        $@"{Registry.LocalMachine}\Software\Microsoft\Windows NT\CurrentVersion";
    private static readonly string KEY_CURRENT_BUILD_NUMBER = "CurrentBuildNumber";
    private static readonly string KEY_GALTALIX_ID = "GaltalixId";
    private static readonly string KEY_INSTALLATION_TYPE = "InstallationType";
    private static readonly string KEY_PRODUCT_NAME = "ProductName";
    

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    public string GetGaltalixId()
    {
        try
        {
            // The read and the create both go through the 32-bit registry view, so they address
            // the same location regardless of process bitness.
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var galtalixKey = localMachine.OpenSubKey(GALTALIX_REGISTRY_SUBKEY))
            {
                string galtalixId = galtalixKey?.GetValue(KEY_GALTALIX_ID) as string;
                if (galtalixId != null)
                {
                    return galtalixId;
                }

                string? newGaltalixId = null;
                // newGaltalixId is assigned before the key is written. If creating the key or
                // writing the value throws, the fresh GUID is still returned and logged as
                // created, though it is not stored.
                try
                {
                    logger.Warn("Missing GaltalixId registry value. Creating one..");
                    newGaltalixId = Guid.NewGuid().ToString();
                    using RegistryKey? key = localMachine.CreateSubKey(GALTALIX_REGISTRY_SUBKEY);
                    key.SetValue(KEY_GALTALIX_ID, newGaltalixId);
                }
                catch (Exception e)
                {
                    logger.Error("Error while adding registry entry " + KEY_GALTALIX_ID + ". " + e.StackTrace);
                }
                
                if (newGaltalixId != null)
                {
                    logger.Warn("Created new GaltalixId");
                }
                
                // The empty string comes back only when no GUID was generated.
                return newGaltalixId ?? "";
            }
        }
        catch (Exception e)
        {
            logger.Error("Error while trying to access registry " + e.StackTrace);
            return "";
        }
    }
    
    public int GetWindowsCurrentBuildNumber()
    {
        return GetRegistryDword(WINDOWS_NT_REGISTRY_PATH, KEY_CURRENT_BUILD_NUMBER, 0);
    }
    
    public string GetWindowsProductName()
    {
        return GetRegistryString(WINDOWS_NT_REGISTRY_PATH, KEY_PRODUCT_NAME, "");
    }
    
    private static string GetRegistryString(string registryKey, string keyName, string defaultValue)
    {
        try
        {
            // A missing key gives null and a missing value gives defaultValue. A non-string value
            // also falls back to defaultValue through the as cast.
            return Registry.GetValue(registryKey, keyName, defaultValue) as string ?? defaultValue;
        }
        catch (Exception e)
        {
            logger.Error("Error while trying to access registry " + e.StackTrace);
            return defaultValue;
        }
    }
    
    private static int GetRegistryDword(string registryKey, string keyName, int defaultValue)
    {
        try
        {
            // The value is read as a string and parsed: "12345" gives 12345, and unparsable text
            // gives defaultValue. A value that is not a string, including the boxed defaultValue
            // returned when the name is absent, makes the cast throw, and the catch then returns
            // defaultValue.
            return !int.TryParse((string?) Registry.GetValue(registryKey, keyName, defaultValue), out int result) ? defaultValue : result;
        }
        catch (Exception e)
        {
            logger.Error("Error while trying to access registry " + e.StackTrace);
            return defaultValue;
        }
    }
}
