/*
 * Declares a Bluetooth check, a list of device names, and async printing of text to a named
 * device.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JALRONO.Interfaces
{
    public interface IBlueToothService
    {
        bool ValidarBluetooth();
        IList<string> GetDeviceList();
        Task Print(string deviceName, string text);
    }
}
