/*
 * Creates named-pipe client streams by pipe name, so callers do not build clients themselves.
 */
using System.IO.Pipes;

namespace CalbeRio.Interfaces
{
    public interface INamedPipeClientFactory
    {
        NamedPipeClientStream CreateClient(string pipeName);
    }
}
