namespace GalneRen.Interfaces
{
    /// <summary>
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
