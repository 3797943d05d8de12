// Host stand-in (the phone's part): the paired Bluetooth printer; what the app prints is written to a file in the output folder.
using JALRONO.Interfaces;

namespace JALRONO.Host;

/// <summary>One printer, "Host printer": each print job becomes a text file in the Host's output folder (FileSystem.CacheDirectory).</summary>
public sealed class HostPrinter(HostPlatform host) : IBlueToothService
{
	public const string PrinterName = "Host printer";

	public bool ValidarBluetooth() => true;

	public IList<string> GetDeviceList() => [PrinterName];

	public async Task Print(string deviceName, string text)
	{
		if (deviceName != PrinterName)
			throw new InvalidOperationException($"No paired printer named {deviceName}.");
		var path = Path.Combine(host.CacheDirectory, $"print-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
		await File.WriteAllTextAsync(path, text);
		host.Say($"[Printer] {deviceName}: printed to {path}");
	}
}
