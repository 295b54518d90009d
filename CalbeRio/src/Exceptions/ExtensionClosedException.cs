/*
 * Signals that stdin ended between messages, so no further requests can arrive.
 */
namespace CalbeRio.Exceptions
{
    public class ExtensionClosedException : Exception
    {
        public ExtensionClosedException() : base("Extension closed the connection.") { }
    }
}
