namespace GalneRen.Interfaces
{
    /// <summary>
    /// Generic interface for handling messages to and from different clients like GALTALIX-Extension, Chrome and Firefox.
    /// The responsibility of the class which implements this interface is to prepare a response message and send it to the client.
    /// T is the result type of the transport; the controllers use IActionResult.
    /// </summary>
    public interface IMessageHandler<T>
    {
        T GaltalixId();
        T Login(string jwt, string environment, string domain, int clientProcessId);
        T Ping(string userId);
        T Logout(string userId);
        T Version();
    }
}
