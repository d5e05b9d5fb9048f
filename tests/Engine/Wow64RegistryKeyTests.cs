using Microsoft.Win32;
using Tvsu.Gur;
using Xunit;

namespace Program.Tests.Engine
{
    public class Wow64RegistryKeyTests
    {
        const string Key = @"SOFTWARE\ProgramTestsWow64RegistryKey";

        [Fact]
        public void FindsAValueNameInAnyCase()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue("PackageVersion", "1.2");
            }
            try
            {
                Assert.True(new Wow64RegistryKey().ExistsValueName("HKEY_LOCAL_MACHINE", Key, "packageversion"));
                Assert.False(new Wow64RegistryKey().ExistsValueName("HKEY_LOCAL_MACHINE", Key, "Version"));
                Assert.False(new Wow64RegistryKey().ExistsValueName("HKEY_LOCAL_MACHINE", Key + @"\Missing", "PackageVersion"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Key);
            }
        }
    }
}
