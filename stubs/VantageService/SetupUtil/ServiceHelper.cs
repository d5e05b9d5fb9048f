// Stand-in for the Vantage service's setup library (EvritraVantageService.SetupUtil), which is not in
// this tree: registers the service where Windows keeps services, on the registry that Mono provides.
using System.IO;
using Microsoft.Win32;

namespace EvritraVantageService.SetupUtil
{
    public static class ServiceHelper
    {
        public const string ServiceName = "EvritraVantageService";
        const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\" + ServiceName;

        public static bool IsInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey))
                return key?.GetValue("ImagePath") is string path && path.Length > 0;
        }

        public static void Install(string baseDirectory)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey))
            {
                key.SetValue("ImagePath", Path.Combine(baseDirectory, ServiceName + ".exe"));
            }
        }
    }
}
