/*
 * Hosts GalneRen in one of two modes, chosen by the communication mode: an HTTPS Kestrel web API
 * or a generic host running the native messaging service. Both register the same scoped session,
 * netstat and browser-process services plus a memory cache. They differ in the message handler:
 * HttpMessageHandler returns IActionResult and NativeMessageHandler returns NativeMessageResponse.
 * Each path builds its host and then blocks in Run until shutdown. Native messaging mode first
 * runs the Edge extension registry check, whose result is only logged.
 */
using System.Security.Cryptography.X509Certificates;
using GalneRen.Services;
using GalneRen.Interfaces;
using GaltalixCommon.Services;
using GaltalixCommon.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Web;

namespace GalneRen.Services;

public class GaltalixServer
{
    private const string APPLICATION_NAME = "GalneRen";
    
    private static readonly string MS_EDGE_EXTENSION_UPDATE_URL = "https://connector.example/galtalix-connector/v1.1.1/update.xml";
    private static readonly string MS_EDGE_EXTENSION_ID = "<EDGE_EXTENSION_ID>";
    private static readonly string EXTENSION_INSTALL_FORCELIST_REGISTRY_KEY = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist";
    
    public static void Start(string communicationMode)
    { 
        // Case-insensitive match on the edge-extension mode; any other value, including unknown
        // ones, selects the HTTP server.
        if(communicationMode.Equals(CommonConstants.EDGE_EXTENSION_MODE, StringComparison.InvariantCultureIgnoreCase))
        {
            StartNativeMessagingServer();
        }
        else
        {
            StartHttpServer();    
        }
    }

    private static void StartHttpServer()
    {
        var applicationBasePath = Path.GetDirectoryName(Environment.ProcessPath);
        var certificatePath = $"{applicationBasePath}/Certificates/clientCert.pfx";

        // Under Visual Studio, the certificate is read from the Properties folder instead of the
        // Certificates folder next to the executable.
        if (ProcessEnvironment.IsRunningFromVisualStudio())
        {
            certificatePath = $"{applicationBasePath}/Properties/clientCert.pfx";
        }

        // Loaded once and disposed only after app.Run returns, so it stays alive for every HTTPS
        // endpoint while the server runs. A missing or unreadable file throws here, before any
        // endpoint opens.
        using var certificate = new X509Certificate2(certificatePath);
        var webApplicationOptions = new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            Args = Array.Empty<string>(),
            ApplicationName = APPLICATION_NAME
        };

        var builder = WebApplication.CreateBuilder(webApplicationOptions);
        const string allowSpecificOrigins = "_allowSpecificOrigins";
        
        // NLog replaces the default providers. The Trace minimum leaves it to NLog's own rules to
        // decide what is written.
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.Trace);
        builder.Host.UseNLog();
        builder.Host.UseWindowsService();
        
        // Read the Configuration in singleton and use it later
        Configurations config = Configurations.GetInstance();

        builder.Services.AddCors(options =>
        {
            options.AddPolicy(allowSpecificOrigins,
                policy =>
                {
                    // Only origins listed in configuration are allowed, and AllowCredentials needs
                    // explicit origins rather than a wildcard. Browsers may cache a preflight
                    // answer for 30 minutes.
                    policy.WithOrigins(config.AllowedOrigins.ToArray())
                        .AllowAnyHeader()
                        .AllowAnyMethod()
                        .AllowCredentials()
                        .SetPreflightMaxAge(TimeSpan.FromMinutes(30));
                });
        });

        builder.Services.AddControllers().AddNewtonsoftJson();
        builder.Services.AddScoped<IMessageHandler<IActionResult>, HttpMessageHandler>();
        builder.Services.AddScoped<ISessionManagementService, SessionManagementService>();
        builder.Services.AddScoped<INetstatService, NetstatService>();
        builder.Services.AddScoped<IGaltalixBrowserProcess, GaltalixBrowserProcess>();
        builder.Services.AddMemoryCache();
        builder.Services.Configure<KestrelServerOptions>(options =>
        {
            
            // Permits synchronous reads and writes on request and response bodies, which Kestrel
            // otherwise rejects.
            options.AllowSynchronousIO = true;
            options.ConfigureEndpointDefaults(configureOptions =>
            {
                // Every endpoint Kestrel opens uses HTTPS with the loaded certificate.
                configureOptions.UseHttps(certificate);
            });
        });

        var app = builder.Build();
        // Private Network Access preflights carry Access-Control-Request-Private-Network and
        // expect Access-Control-Allow-Private-Network in the answer. This middleware sits before
        // UseCors because the CORS middleware completes preflight requests itself, and after that
        // the header could not be added.
        app.Use(async (context, next) =>
        {   
            if (context.Request.Method == HttpMethods.Options && context.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
            {
                context.Response.Headers.Append("Access-Control-Allow-Private-Network", "true");
            }

            await next.Invoke();
        });
        app.UseCors(allowSpecificOrigins);
        app.UseAuthorization();
        app.MapControllers();
        app.Run();        
    }
    
    private static void StartNativeMessagingServer()
    {
        var builder = Host.CreateDefaultBuilder(Array.Empty<string>())
            .UseWindowsService()
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
                logging.SetMinimumLevel(LogLevel.Trace);
            })
            .UseNLog()
            .ConfigureServices((hostContext, services) =>
            {
                services.AddHostedService<NativeMessagingService>();
                services.AddScoped<ISessionManagementService, SessionManagementService>();
                services.AddScoped<IMessageHandler<NativeMessageResponse>, NativeMessageHandler>();
                services.AddScoped<INetstatService, NetstatService>();
                services.AddScoped<IGaltalixBrowserProcess, GaltalixBrowserProcess>();
                services.AddMemoryCache();
            });

        var host = builder.Build();

        //validating if Edge extension registry is set properly while launching EXE
        EdgeExtensionRegistryValidationService edgeExtensionRegistryValidationService = new EdgeExtensionRegistryValidationService();
        // The return value is ignored, so startup continues whatever the registry holds.
        edgeExtensionRegistryValidationService.ValidateAndCheckRegistryExtensionUrl(MS_EDGE_EXTENSION_UPDATE_URL, EXTENSION_INSTALL_FORCELIST_REGISTRY_KEY, MS_EDGE_EXTENSION_ID);
        
        host.Run();
    }
}
