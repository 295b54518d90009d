/*
 * Builds an unconnected duplex pipe client on the local machine with asynchronous I/O; the caller
 * must connect it before reading or writing.
 */
using CalbeRio.Interfaces;
using System.IO.Pipes;
namespace CalbeRio.Services
{
    public class NamedPipeClientFactory : INamedPipeClientFactory
    {
        public NamedPipeClientStream CreateClient(string pipeName)
        {
            return new NamedPipeClientStream(
                ".", // Local machine
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
        }
    }
}
