/*
 * Reads a named value under HKCU\Software\Intuit\OLBU and returns it as a string, or null.
 */
using Microsoft.Win32;

namespace IBuEngHost
{
    public static class OLBUDebugProperties
    {
        private const string kOLBUKey = @"Software\Intuit\OLBU";

        // value 'name' of HKEY_CURRENT_USER\Software\Intuit\OLBU as a string; null when the key or the value is missing
        public static string GetOLBUProperty(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(kOLBUKey))
            {
                // A DWORD comes back as an int, so 5 becomes "5". A missing key or a missing value
                // both give null.
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : value.ToString();
            }
        }
    }
}
