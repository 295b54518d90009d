/*
 * Enumerates the two outcome values, success and failure, for native messages.
 */
namespace GaltalixCommon.Models
{
    public enum NativeMessageStatus
    {
        success,
        failure
    }
}
