/*
 * Contract checking an extension's registry entry against an expected update URL.
 */
namespace GalneRen.Interfaces;

public interface IEdgeExtensionRegistryValidationService
{
    bool ValidateAndCheckRegistryExtensionUrl(string expectedUpdateUrl, string registryKeyPath, string extensionId);
}
