using System;
using Microsoft.Win32;
using Xunit;

namespace Program.Tests
{
    public class VanSvcSetupTests
    {
        const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\EvritraVantageService";

        [Fact]
        public void InstallsOnTheFirstRunAndReportsInstalledOnTheSecond()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);

            Assert.Equal(1, ProgramStart.Run("VanSvcSetup", ProgramStart.NewFolder()));
            string imagePath;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKey))
                imagePath = (string)key.GetValue("ImagePath");
            Assert.StartsWith(AppDomain.CurrentDomain.BaseDirectory, imagePath);

            Assert.Equal(1, ProgramStart.Run("VanSvcSetup", ProgramStart.NewFolder()));
        }
    }
}
