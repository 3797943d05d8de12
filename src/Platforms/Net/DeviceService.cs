using JALRONO.Interfaces;

namespace JALRONO.Platforms.Net
{
    /// <summary>
    /// Device identifier on plain net10.0: made once per installation and kept in Preferences.
    /// </summary>
    public class DeviceService : IDeviceService
    {
        public string GetDeviceId()
        {
            string id = Preferences.Get("PreIdentificadorDispositivo", "");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                Preferences.Set("PreIdentificadorDispositivo", id);
            }
            return id;
        }
    }
}
