/*
 * Returns a stable device id, per user or per machine, kept as a registry string; when none is
 * found, a new GUID is created and stored.
 */
using Microsoft.Win32;
using System;

namespace Box.Desktop.DeviceId
{
    public static class DeviceIdHelper
    {
        private const string DeviceIdRegistryKey = @"Software\Box\Box Tools";
        private const string DeviceIdRegistryValue = "DeviceId";

        // Made and stored on the first call
        public static string GetDeviceId(bool machineWide)
        {
            // Both hives are opened in the 32-bit view, so 32-bit and 64-bit processes on a 64-bit
            // system read the same value.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(machineWide ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry32))
            using (RegistryKey key = baseKey.CreateSubKey(DeviceIdRegistryKey))
            {
                // A missing value, or one that is not a string, reads as null and is replaced by a
                // fresh GUID.
                string deviceId = key.GetValue(DeviceIdRegistryValue) as string;
                if (deviceId == null)
                {
                    deviceId = Guid.NewGuid().ToString();
                    key.SetValue(DeviceIdRegistryValue, deviceId);
                }
                return deviceId;
            }
        }
    }
}
