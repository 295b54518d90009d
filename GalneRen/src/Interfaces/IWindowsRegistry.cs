/*
 * Contract reading the Galtalix id, Windows build number and product name.
 */
namespace GalneRen.Interfaces;

public interface IWindowsRegistry
{
    string GetGaltalixId();
    int GetWindowsCurrentBuildNumber();
    string GetWindowsProductName();
}
