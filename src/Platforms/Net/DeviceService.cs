using JALRONO.Interfaces;

namespace JALRONO.Platforms.Net
{
    /// <summary>
    /// Device identifier on plain net10.0: made once per installation and kept in a file of the app's data folder
    /// (not in Preferences, which every logout clears, while the device stays the same).
    /// </summary>
    public class DeviceService : IDeviceService
    {
        public string GetDeviceId()
        {
            string file = Path.Combine(FileSystem.AppDataDirectory, "device-id");
            if (!File.Exists(file))
                File.WriteAllText(file, Guid.NewGuid().ToString("N"));
            return File.ReadAllText(file).Trim();
        }
    }
}
