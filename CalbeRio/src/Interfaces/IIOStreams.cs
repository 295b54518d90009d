/*
 * Supplies the input and output byte streams that framed messages are read from and written to.
 */
namespace CalbeRio.Interfaces
{
    public interface IIOStreams
    {
        Stream Stdin { get; }
        Stream Stdout { get; }
    }
}
