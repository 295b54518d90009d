/*
 * Exposes the process's raw standard input and output as byte streams, opened once per instance,
 * so framed binary messages bypass Console's text encoding.
 */
using CalbeRio.Interfaces;
using System.IO;

namespace CalbeRio.Services
{
    public class ConsoleIOStreams : IIOStreams
    {
        private readonly Stream _stdin;
        private readonly Stream _stdout;
        public ConsoleIOStreams()
        {
            _stdin = Console.OpenStandardInput();
            _stdout = Console.OpenStandardOutput();
        }

        public Stream Stdin => _stdin;

        public Stream Stdout => _stdout;
    }
}
