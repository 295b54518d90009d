/*
 * Adapts ISessionManagementService results to ASP.NET Core responses. Each session operation
 * returns a status code and a message, which become an ObjectResult carrying that status.
 * GaltalixId and Version serialize their singleton objects as JSON.
 */
using GalneRen.Models;
using GalneRen.Interfaces;
using GaltalixCommon.Models;
using Microsoft.AspNetCore.Mvc;

namespace GalneRen.Services;

/// <summary>
/// One of the message handler implementations, which processes HTTP messages from GALTALIX-EXT and sends a response via HttpResponse(IActionResult) 
/// </summary>

public class HttpMessageHandler : IMessageHandler<IActionResult>
{
    private readonly ISessionManagementService _sessionManagementService;
    
    public HttpMessageHandler(ISessionManagementService sessionManagementService)
    {
        _sessionManagementService = sessionManagementService;
    }
    
    public IActionResult GaltalixId()
    {
        // The machine id comes from the registry through GaltalixId.GetInstance.
        return new JsonResult(GalneRen.Models.GaltalixId.GetInstance(new WindowsRegistry()));
    }

    public IActionResult Login(string jwt, string environment, string domain, int clientProcessId)
    {
        (int statusCode, string responseMessage) = _sessionManagementService.HandleLogin(jwt, environment, domain, clientProcessId);
        // The service's status code is used unchanged: a tuple of 401 and a message would become a
        // 401 response whose body is that message.
        return new ObjectResult(responseMessage) { StatusCode = statusCode };
    }
    
    public IActionResult Ping(string userId)
    {
        (int statusCode, string responseMessage) = _sessionManagementService.HandlePing(userId);
        return new ObjectResult(responseMessage) { StatusCode = statusCode };
    }
    
    public IActionResult Logout(string userId)
    {
        (int statusCode, string responseMessage) = _sessionManagementService.HandleLogout(userId);
        return new ObjectResult(responseMessage) { StatusCode = statusCode };
    }
    
    public IActionResult Version()
    {
        return new JsonResult(GaltalixCommon.Models.Version.GetInstance());
    }
}
