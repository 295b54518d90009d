/*
 * Exposes a GET "version" endpoint that logs the request and returns whatever IActionResult the
 * injected message handler builds, with no logic or error handling of its own.
 */
using Microsoft.AspNetCore.Mvc;
using GalneRen.Interfaces;
namespace GalneRen.Controllers;
 
[ApiController]
[Produces("application/json")]
public class MainController : ControllerBase
{
    private readonly ILogger<MainController> _logger;
    private readonly IMessageHandler<IActionResult> _messageHandler;

    public MainController(ILogger<MainController> logger, IMessageHandler<IActionResult> messageHandler)
    {
        _logger = logger;
        _messageHandler = messageHandler;
    }

    [HttpGet("version")]
    public IActionResult GetVersion(){
        _logger.LogInformation("Version request received");
        return _messageHandler.Version();
    }
}
