/*
 * Starts the HTTPS web host: it loads a client certificate from a folder chosen by the
 * executable's directory name, then builds an ASP.NET Core host with NLog logging and Windows
 * service hosting. A CORS policy is built from the allowed origins in the shared configuration,
 * and controllers use Newtonsoft JSON. Start blocks in Run until the host shuts down.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using GaltalixBrowser;
using GaltalixCommon;
using GaltalixCommon.Services;
using GaltalixCommon.Websocket;
using GalneRen.Api;
using GalneRen.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Web;


namespace GalneRen;

public class HttpServer
{
    const string APPLICATION_NAME = "GalneRen";

    public static void Start(string[] args)
    {
        string exeDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        string certPath;
        // A build folder ending in "win-x86" keeps the certificate under Properties; every other
        // folder uses Certificates.
        if (exeDirectory.EndsWith("win-x86"))
        {
            certPath = exeDirectory + "/Properties/clientCert.pfx";
        }
        else
        {
            certPath = exeDirectory + "/Certificates/clientCert.pfx";
        }
        using X509Certificate2 certificate = new X509Certificate2(certPath);
        WebApplicationOptions appOptions = new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            Args = args,
            ApplicationName = APPLICATION_NAME
        };
        WebApplicationBuilder builder = WebApplication.CreateBuilder(appOptions);

        // Clearing the default providers leaves NLog as the only log sink, and the Trace minimum
        // passes all levels through to it.
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.Trace);
        builder.Host.UseNLog();
        builder.Host.UseWindowsService();

        string allowSpecificOrigins = "_allowSpecificOrigins";

        var config = Configurations.GetInstance();
        builder.Services.AddCors(options =>
        {
                options.AddPolicy(name: allowSpecificOrigins,
                                  policy =>
                                  {
                                      // Origins are read once at startup. Listing them explicitly
                                      // is needed because credentials cannot be combined with
                                      // allowing any origin.
                                      policy.WithOrigins(config.allowedOrigins.ToArray())
                                      .AllowAnyHeader()
                                      .AllowAnyMethod()
                                      .AllowCredentials();
                                  });
            });

        builder.Services.AddControllers().AddNewtonsoftJson();
        builder.Services.AddMemoryCache();
        builder.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
        {
            options.AllowSynchronousIO = true;
            // Applies HTTPS with the loaded certificate to every endpoint Kestrel binds.
            options.ConfigureEndpointDefaults(configureOptions => configureOptions.UseHttps(certificate));
        });
        var app = builder.Build();

        app.UseAuthorization();
        app.UseCors(allowSpecificOrigins);
        app.MapControllers();

        app.Run();
    }

}
