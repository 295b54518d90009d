/*
 * Contract whose login, ping and logout handlers each return a status code paired with a message.
 */
namespace GalneRen.Interfaces;

public interface ISessionManagementService
{
    (int statusCode, string message) HandleLogin(string jwt, string environment, string domain, int clientProcessId);
    (int statusCode, string message) HandlePing(string userId);
    (int statusCode, string message) HandleLogout(string userId);
}
