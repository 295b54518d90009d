/*
 * Runs netstat.exe with -a -n -o -b for the given protocol and returns its trimmed standard
 * output. When GALTALIX_INTEGRATION_TESTS is "true", it returns one fixed ESTABLISHED row instead
 * of starting a process. clientAddress only appears in a trace log.
 */
using System.Diagnostics;
using NLog;
using GalneRen.Interfaces;

namespace GalneRen;

public class NetstatService: INetstatService
{
    private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
    public string GetNetStatProcessOutput(string protocol, string clientAddress)
    {
        if(Environment.GetEnvironmentVariable("GALTALIX_INTEGRATION_TESTS") == "true")
        {
            return "    TCP    127.0.0.1:4729         127.0.0.1:57397        ESTABLISHED     12345";
        }
        using var process = new Process();
        process.StartInfo.FileName = "netstat.exe";
        process.StartInfo.Arguments = $"-a -n -o -b -p {protocol}";
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.Start();
        // Reading to the end waits for netstat to close its output, so the call blocks until the
        // listing is complete.
        var output = process.StandardOutput.ReadToEnd().Trim();
        logger.Trace("Client address = " + clientAddress);
        return output;
    }
}
