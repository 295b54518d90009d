/*
 * Enumerates the five native message kinds, such as login, ping and logout.
 */
namespace GaltalixCommon.Models
{
    public enum NativeMessageType
    {
        galtalixId,
        login,
        ping,
        logout,
        version
    }
}
