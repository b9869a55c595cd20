/*
 * Abstraction returning a device identifier string for the current device.
 */
namespace Caldarix.MathEditor.Contracts
{
    public interface IDeviceInfoService
    {
        string GetDeviceID();
    }
}
