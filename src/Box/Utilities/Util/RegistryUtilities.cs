/*
 * Reads a registry value as text and returns false when the subkey or the value is missing; a
 * DWORD holding 17223 comes back as "17223".
 */
using Microsoft.Win32;
using System;

namespace Box.Utilities.Util
{
    public class RegistryUtilities
    {
        public bool GetValue(Tuple<RegistryHive, RegistryView, string, string> key, out string value)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(key.Item1, key.Item2))
            using (RegistryKey subKey = baseKey.OpenSubKey(key.Item3))
            {
                value = subKey?.GetValue(key.Item4)?.ToString();
            }
            return value != null;
        }
    }
}
