namespace GalneRen.Interfaces;

/// <summary>
/// Wrapper around the GaltalixBrowserProcess
/// </summary>
public interface IGaltalixBrowserProcess
{
    /// <summary>
    /// Maps a client's address and port, both as strings, to a process id.
    /// </summary>
    int FindRequestPid(string clientAddress, string clientPort);
}
