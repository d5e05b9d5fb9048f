// Stand-in for the Vantage service SDK's VantageConfigUtil: where the service keeps its configuration.
// Windows: %ProgramData%\Evritra\Vantage. The environment variable VANTAGE_CONFIG_ROOT points it elsewhere.
using System;
using System.IO;

namespace Evritra.VantageService.Utilities
{
    public static class VantageConfigUtil
    {
        public static string ServiceConfigRoot =>
            Environment.GetEnvironmentVariable("VANTAGE_CONFIG_ROOT") is string root && root.Length > 0
                ? root
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage");

        public static string ConfigurationRoot => ServiceConfigRoot;

        public static string AddinRootFolder => Path.Combine(ServiceConfigRoot, "Addins");
    }
}
