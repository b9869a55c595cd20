/*
 * Returns the device's Android secure ANDROID_ID string, which the table services in this document
 * keep as their device id.
 */
using Caldarix.MathEditor.Contracts;

namespace Caldarix.MathEditor.Services;

public class DeviceInfoService : IDeviceInfoService
{
    public string GetDeviceID()
    {
        return Android.Provider.Settings.Secure.GetString(
            Android.App.Application.Context.ContentResolver,
            Android.Provider.Settings.Secure.AndroidId);
    }
}
