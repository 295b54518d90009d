using System.Reflection;
using System.Runtime.InteropServices;
using GaltalixBrowser.Services;
using Xunit;

namespace Galtalix.Tests;

public class RefreshServiceTests
{
    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public void TheWebAppIsAskedToReloadWhenItsDeployedVersionChangesAndGetsTheLatestAuthDataAgain()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string standIn = Programs.StandInFolder("webapp");
        Directory.CreateDirectory(Path.Combine(folder, "galtalix-webapp"));
        foreach (string file in new[] { "server.py", "galtalix-webapp/index.html", "galtalix-webapp/deploy-info.json" })
            File.Copy(Path.Combine(standIn, file), Path.Combine(folder, file));
        using var server = new WebAppServer(folder);
        // This test process alone opens the page; it trusts the stand-in's certificate, as the
        // helper processes of the other tests do.
        setenv("SSL_CERT_FILE", server.Certificate, 1);

        var webApp = GaltalixWebApp.GetInstance(server.Domain);
        webApp.SetAuthData("jwt", "galtalix.test", "u1", "1.0.0", true);
        int loads = 0;
        webApp.Browser.LoadingStateChanged += (_, e) => { if (!e.IsLoading) Interlocked.Increment(ref loads); };
        SpinWait.SpinUntil(() => loads == 1, 10000);
        string AuthVersion() => webApp.Browser.EvaluateScriptAsync("var u = window.SelrebexCloudBackgroundAssistant.instances['u1']; u && u.version").Result.Result as string;
        Assert.True(SpinWait.SpinUntil(() => AuthVersion() == "1.0.0", 5000));
        // A later auth, as the helper's AUTH handling sets it.
        webApp.SetAuthData("jwt2", "galtalix.test", "u1", "1.0.1");
        Assert.True(SpinWait.SpinUntil(() => AuthVersion() == "1.0.1", 5000));
        // The refresh timer's callback: its first run waits two minutes, the next the refresh interval.
        var refresh = new RefreshService();
        MethodInfo doWork = typeof(RefreshService).GetMethod("DoWork", BindingFlags.NonPublic | BindingFlags.Instance);

        doWork.Invoke(refresh, new object[] { null });
        doWork.Invoke(refresh, new object[] { null });
        Assert.False(SpinWait.SpinUntil(() => loads > 1, 3000));

        File.WriteAllText(Path.Combine(folder, "galtalix-webapp", "deploy-info.json"), """{"version": "1.0.1", "build": "2"}""");
        doWork.Invoke(refresh, new object[] { null });
        Assert.True(SpinWait.SpinUntil(() => loads == 2, 10000));
        // The reloaded page gets the latest auth data again.
        Assert.True(SpinWait.SpinUntil(() => AuthVersion() != null, 5000));
        Assert.Equal("1.0.1", AuthVersion());
    }
}
