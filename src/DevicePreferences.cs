/*
 * Stores the ringtone path as a string value under a key in HKEY_CURRENT_USER. Reading a missing
 * key or a non-string value gives an empty string, and writing null stores an empty string.
 */
using Microsoft.Win32;

namespace SelmeTor
{
    public static class DevicePreferences
    {
        private const string KeyPath = @"Software\Landaro\SelmeTor";

        public static string RingtonePath
        {
            get
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
                return key?.GetValue("RingtonePath") as string ?? string.Empty;
            }
            set
            {
                using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
                key.SetValue("RingtonePath", value ?? string.Empty, RegistryValueKind.String);
            }
        }
    }
}
