/*
 * Serves the galtalixId, login, ping and logout endpoints, each wrapping one message-handler call
 * in logging and a catch that turns unexpected exceptions into a 500. Login is the only action
 * with logic of its own. It gathers the bearer token, the caller's address and port, the Origin
 * host and the JSON body, and refuses a body domain that differs from the Origin. It then resolves
 * a process id for the caller and delegates.
 */
using Microsoft.AspNetCore.Mvc;
using GalneRen.Interfaces;
using Newtonsoft.Json.Linq;
namespace GalneRen.Controllers;
 
[ApiController]
[Produces("application/json")]
public class SessionManagementController : ControllerBase
{
    private readonly ILogger<SessionManagementController> _logger;
    private readonly IMessageHandler<IActionResult> _messageHandler;
    private readonly IGaltalixBrowserProcess _galtalixBrowserProcess;

    public SessionManagementController(
        ILogger<SessionManagementController> logger,
        IMessageHandler<IActionResult> messageHandler,
        IGaltalixBrowserProcess galtalixBrowserProcess)
    {
        _logger = logger;
        _messageHandler = messageHandler;
        _galtalixBrowserProcess = galtalixBrowserProcess;
    }

    [HttpGet("galtalixId")]
    public IActionResult GetGaltalixId()
    {
        try
        {
            _logger.LogInformation("Get galtalixId request received");
            return _messageHandler.GaltalixId();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing galtalixId request");
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPost("login")]
    public IActionResult Login()
    {
        try
        {
            // Takes the last space-separated token, so "Bearer abc" yields "abc". A header without
            // spaces is passed whole, and a missing header yields null.
            var jwt = HttpContext.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ").Last();
            // Address and port go to FindRequestPid below to resolve the caller's process id. The
            // address is null when the connection reports none.
            string clientAddress = HttpContext.Connection.RemoteIpAddress?.ToString();
            string clientPort = HttpContext.Connection.RemotePort.ToString();
            var origin = HttpContext.Request.Headers["Origin"].FirstOrDefault();
            // Uri throws when Origin is missing or not absolute, ending in the 500 catch. Host
            // keeps only the host name, dropping the scheme and port.
            var domainFromOrigin = new Uri(origin).Host;
            string environment;
            string domain;

            using (var streamReader = new StreamReader(HttpContext.Request.BodyReader.AsStream()))
            {
                var requestBody = streamReader.ReadToEnd();
                // A blank body is answered with 401 before any parsing.
                if (string.IsNullOrWhiteSpace(requestBody))
                {
                    _logger.LogInformation("Login request received with empty body");
                    return Unauthorized("Failed to login, Unauthorized");
                }

                // Invalid JSON makes Parse throw, giving a 500. Absent keys leave environment or
                // domain null.
                var payload = JObject.Parse(requestBody);
                environment = (string)payload["environment"];
                domain = (string)payload["domain"];
            }

            // Checked only when the body names a domain. string.Equals is ordinal and
            // case-sensitive, so "App.host" against Origin host "app.host", or a domain carrying a
            // port, gets a 401.
            if (!string.IsNullOrWhiteSpace(domain) && !domainFromOrigin.Equals(domain))
            {
                _logger.LogInformation(
                    $"Login request received with an domain different from request's origin - domain:{domain}, domainFromOrigin:{domainFromOrigin}");
                return Unauthorized("Failed to login, Unauthorized");
            }

            var clientProcessId = _galtalixBrowserProcess.FindRequestPid(clientAddress, clientPort);
            _logger.LogDebug($"clientProcessId = {clientProcessId}");

            return _messageHandler.Login(jwt, environment, domain, clientProcessId);
        }
        catch (IOException ex) when (ex.Message.Contains("client reset"))
        {
            _logger.LogWarning("Client reset connection during login request");
            return BadRequest("Request was cancelled by client");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during login processing");
            return StatusCode(500, "Internal server error");
        }
    }

    /// <summary>
    /// The guid constraint keeps non-GUID paths from matching this action.
    /// </summary>
    [HttpGet("ping/{userId:guid}")]
    public IActionResult Ping(string userId)
    {
        try
        {
            return _messageHandler.Ping(userId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing ping request for user {UserId}", userId);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPost("logout/{userId:guid}")]
    public IActionResult Logout(string userId)
    {
        try
        {
            return _messageHandler.Logout(userId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing logout request for user {UserId}", userId);
            return StatusCode(500, "Internal server error");
        }
    }
}
