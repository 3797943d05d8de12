// Host stand-in (the phone's part): starts the app headless and lets a person or a script drive it at the console.
using JALRONO.Host;
using JALRONO.Interfaces;

var host = HostPlatform.Start(JALRONO.MauiProgram.CreateMauiApp, h => DependencyService.RegisterSingleton<IBlueToothService>(new HostPrinter(h)));
Console.WriteLine($"JALRONO Host. Files the app makes land in {host.CacheDirectory} (app data: {host.AppDataDirectory}). Type help for the commands.");
new ConsoleDriver(host).Run(Console.In, Console.Out);
