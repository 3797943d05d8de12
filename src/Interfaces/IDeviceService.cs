/*
 * Declares one method that returns a device identifier as a string.
 */
namespace JALRONO.Interfaces
{
    public interface IDeviceService
    {
        string GetDeviceId();
    }
}
