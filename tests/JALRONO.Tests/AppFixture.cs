using System.Runtime.CompilerServices;
using JALRONO.Host;
using JALRONO.Interfaces;
using Microsoft.AspNetCore.Builder;

namespace JALRONO.Tests;

/// <summary>
/// The Server stand-in in-process on a free loopback port, and the app started through the Host as a phone starts it.
/// The base URL is set before anything reads App.BaseUrl.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "jalrono-tests-" + Guid.NewGuid().ToString("N")[..8]);
    static WebApplication? server;

    [ModuleInitializer]
    internal static void StartServer()
    {
        server = JALRONO.Server.ServerHost.Create(new[] { "--urls", "http://127.0.0.1:0", "--DataDir", Path.Combine(Folder, "server") });
        server.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("JALRONO_BASE_URL", server.Urls.First() + "/");
        Environment.SetEnvironmentVariable("JALRONO_HOST_DIR", Path.Combine(Folder, "host"));
    }

    public HostPlatform Host { get; }
    public ConsoleDriver Driver { get; }
    /// <summary>The page the app's own window opened on, and the screen then.</summary>
    public Page FirstPage { get; }
    public string FirstScreen { get; }

    public AppFixture()
    {
        Host = HostPlatform.Start(MauiProgram.CreateMauiApp, h => DependencyService.RegisterSingleton<IBlueToothService>(new HostPrinter(h)));
        Driver = new ConsoleDriver(Host);
        FirstPage = Host.Invoke(() => Host.Window.Page!);
        FirstScreen = Driver.Show();
    }

    /// <summary>Runs a Host command and returns the screen.</summary>
    public string Do(string command) => Driver.Execute(command);

    /// <summary>Opens a page as the window's page, as the app's own "back to login" paths do, and returns the screen.</summary>
    public string Open(Func<Page> page)
    {
        Host.Invoke(() => Host.Window.Page = page());
        return Do("");
    }

    public void Dispose() { }
}

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture> { }
