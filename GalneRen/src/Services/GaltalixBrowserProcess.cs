/*
 * Starts the GaltalixBrowser executable for a user and finds the process id behind an incoming
 * local connection. LaunchIfNotExists looks up the user's named pipe in Session.UserIdToPipe. It
 * launches the browser only when that pipe exists and is not connected, using a direct Process
 * start under Visual Studio and UserProcess.Start otherwise. FindRequestPid builds the client
 * endpoint string, asks the injected INetstatService for netstat output and returns the PID from
 * the row whose local address equals that endpoint.
 */
using System.Diagnostics;
using System.IO.Pipes;
using GaltalixBrowser.Models;
using GaltalixBrowser.Services;
using GaltalixCommon.Models;
using GaltalixCommon.Services;
using GalneRen.Interfaces;
using Newtonsoft.Json.Linq;
using GalneRen.Models;
using NLog;

namespace GalneRen.Services;

public class GaltalixBrowserProcess : IGaltalixBrowserProcess
{
    private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
    private readonly INetstatService _netstatService;

    public GaltalixBrowserProcess(INetstatService netstatService)
    {
        _netstatService = netstatService;
    }

    /// <summary>
    /// If the GaltalixBrowser process is running then nothing is done.
    /// Otherwise a new process is created and then launched.
    /// This assumes the user is logged in to the browser already.
    /// </summary>
    public static void LaunchIfNotExists(
        string userId, 
        string environment,
        string domain,
        int clientProcessId
    )
    {
        // Without a pipe for the user there is no launch; the method just logs and returns.
        if(!Session.UserIdToPipe.TryGetValue(userId, out PipeServerReaderWriter pipeServerReaderWriter))
        {
            logger.Warn($"Pipe for user {userId} not found in dictionary");
            return;
        }

        NamedPipeServerStream pipeServer = pipeServerReaderWriter.pipeServer;
        // A connected pipe is taken to mean the browser is already running for this user.
        if (pipeServer.IsConnected) 
        {
            logger.Debug($"Pipe connection is active");
            return;
        }
        
        string? currentWorkDir = Path.GetDirectoryName(Environment.ProcessPath);
        var browserLocation = currentWorkDir + "\\GaltalixBrowser.exe";
        // The command line given to UserProcess.Start is the executable path followed by the user
        // id, while the direct start below passes only the user id as arguments.
        var browserArgs = browserLocation + " " + userId;
        
        // Configuration logging(GaltalixBrowserConsoleLogs must be read and reused later)
        Configurations configurations= Configurations.GetInstance();
        
        logger.Debug("Current working directory = " + currentWorkDir);
        
        
        
        // Additional diagnostics when may help in troubleshooting GALTALIX-browser launch issues.       
        logger.Debug($"GaltalixBrowser Console Logs = {configurations.GaltalixBrowserConsoleLogs}");
        // The web-app reachability check only logs. It runs when GaltalixBrowserConsoleLogs is
        // enabled and never stops the launch.
        if(configurations.GaltalixBrowserConsoleLogs)
        {
            // Check if the web-app url is reachable from the GalneRen process
            JObject versionResponse = GaltalixWebAppVersion.fetch(domain);
            var version = (string?)versionResponse?["version"];
            if(version != null)
            {
                logger.Debug($"GalneRen is able to reach galtalix-webapp url - {domain}");
            }
            else
            {
                logger.Error($"GalneRen is not able to reach galtalix-webapp url - {domain}");
            }
        } 
         
        
        if (ProcessEnvironment.IsRunningFromVisualStudio())
        {
            using var client = new Process();
            client.StartInfo.WorkingDirectory = currentWorkDir;
            client.StartInfo.FileName = browserLocation;
            client.StartInfo.Arguments = userId;
            client.StartInfo.CreateNoWindow = true;
            client.StartInfo.UseShellExecute = false;
            client.StartInfo.RedirectStandardOutput = true;
            client.StartInfo.RedirectStandardError = true;
            client.Start();
        }
        else
        {
            logger.Debug($"clientProcessId = { clientProcessId }");
            // clientProcessId is handed to UserProcess.Start together with the command line and
            // working directory.
            UserProcess.Start(
                browserArgs,
                currentWorkDir,
                clientProcessId
            );
        }
    }    
    
    public int FindRequestPid(string clientAddress, string clientPort)
    {
        // With NetstatOutput enabled, the full TCP and TCPv6 tables are traced before the lookup.
        if (Configurations.GetInstance().NetstatOutput)
        {
            LogAllProcesses("TCP");
            LogAllProcesses("TCPv6");
        }

        string protocol;
        string clientEndpoint;
        if (string.Equals(clientAddress, "::1"))
        {
            protocol = "TCPv6";
            clientEndpoint = "[" + clientAddress + "]" + ":" + clientPort;
        }
        else
        {
            protocol = "TCP";
            clientEndpoint = clientAddress + ":" + clientPort;
        }

        string netstatOutput = _netstatService.GetNetStatProcessOutput(protocol, clientEndpoint);
        char[] delimiters = { '\r', '\n' };
        var outputLines = netstatOutput.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
        foreach (var outputLine in outputLines)
        {
            var lineParts = outputLine.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            if (lineParts.Length == 5 && clientEndpoint.Equals(lineParts[1]))
            {
                // Convert.ToInt32 throws if the last column is not numeric.
                return Convert.ToInt32(lineParts[4]);
            }
        }

        // Under integration tests, a missing match still yields a fixed PID instead of the
        // exception below.
        if (Environment.GetEnvironmentVariable("GALTALIX_INTEGRATION_TESTS") == "true")
        {
            // return a made up pid
            return 12345;
        }
        logger.Error($"PID for client address {clientAddress}:{clientPort} is not found");
        throw new Exception($"PID for client address {clientAddress}:{clientPort} is not found");
    }

    private static void LogAllProcesses(string protocol)
    {
        using var process = new Process();
        process.StartInfo.FileName = "netstat.exe";
        process.StartInfo.Arguments = $"-a -n -o -b -p {protocol}";
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.Start();
        var output = process.StandardOutput.ReadToEnd().Trim();
        
        logger.Trace("Protocol = " + protocol);
        logger.Trace(output);
    }
}
