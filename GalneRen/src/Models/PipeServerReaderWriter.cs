/*
 * Bundles a named pipe server stream with a reader and a writer over that same stream.
 */
using System.IO.Pipes;

namespace GalneRen.Models
{
    public class PipeServerReaderWriter
    {
        public NamedPipeServerStream pipeServer { get; set; }
        public StreamReader reader { get; set; }
        
        public StreamWriter writer { get; set; }

        /// <summary>
        /// Starts false in the constructor and is only changed by outside code.
        /// </summary>
        public bool isClientConnectedAtLeastOnce { get; set; }

        public PipeServerReaderWriter(NamedPipeServerStream pipeServer)
        {
            this.pipeServer = pipeServer;
            this.reader = new StreamReader(pipeServer);
            this.writer = new StreamWriter(pipeServer);
            this.isClientConnectedAtLeastOnce = false;
        }
    }
}
