using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Galtalix.Tests;

/// <summary>
/// Starts the programs by their own executables in the test's output folder, where they are built
/// beside their settings.
/// </summary>
public static class Programs
{
    public static Process Start(string program, IEnumerable<string> arguments, IDictionary<string, string> environment = null, bool redirectInput = false)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program))
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardInput = redirectInput,
            UseShellExecute = false
        };
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
        foreach (var variable in environment ?? new Dictionary<string, string>()) startInfo.Environment[variable.Key] = variable.Value;
        return Process.Start(startInfo);
    }

    public static string StandInFolder(string name)
    {
        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "Galtalix.sln"))) folder = Path.GetDirectoryName(folder);
        return Path.Combine(folder, "stubs", name);
    }

    public static void Stop(Process process)
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}

/// <summary>
/// The web-app stand-in (stubs/webapp/server.py) on a free loopback port, holding its page back
/// for two seconds so that a load can be caught in progress.
/// </summary>
public sealed class WebAppServer : IDisposable
{
    private readonly Process server;

    public string Domain { get; }
    public string Certificate { get; }

    public WebAppServer() : this(null)
    {
    }

    /// <summary>
    /// folder: a copy of stubs/webapp to serve instead of the repository's own.
    /// </summary>
    internal WebAppServer(string folder)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var startInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string argument in new[] { Path.Combine(folder ?? Programs.StandInFolder("webapp"), "server.py"), "--port", port.ToString(), "--delay", "2" })
            startInfo.ArgumentList.Add(argument);
        server = Process.Start(startInfo);
        string line;
        while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("certificate: ")) { }
        Certificate = line?.Substring("certificate: ".Length) ?? throw new InvalidOperationException("The web-app stand-in did not start");
        _ = server.StandardOutput.ReadToEndAsync();
        Domain = "localhost:" + port;
    }

    public void Dispose() => Programs.Stop(server);
}
