/*
 * Writes the DWORD 5 under HKCU\Software\Intuit\OLBU and expects GetOLBUProperty to return the
 * string "5", then deletes the value and expects null or empty.
 */
using Microsoft.Win32;
using Xunit;

namespace IBuEngHost
{
    public class OLBUDebugPropertiesTests
    {
        [Fact]
        public void GetOLBUPropertyReadsTheRegistry()
        {
            const string kName = "IBuEngHostTestProperty";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Intuit\OLBU"))
            {
                key.SetValue(kName, 5, RegistryValueKind.DWord);
                try
                {
                    Assert.Equal("5", OLBUDebugProperties.GetOLBUProperty(kName));
                }
                finally
                {
                    key.DeleteValue(kName);
                }
            }
            // The key itself is still there, so this covers the missing-value branch, not the
            // missing-key one.
            Assert.True(string.IsNullOrEmpty(OLBUDebugProperties.GetOLBUProperty(kName)));
        }
    }
}
