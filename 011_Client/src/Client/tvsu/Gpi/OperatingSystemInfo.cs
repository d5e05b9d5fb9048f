using System;
using System.Management;

namespace Tvsu.GenericPackageInstaller
{
    /// <summary>
    /// The running operating system's version, suite and product type, as SectionModel matches them against a
    /// package's OS sections (Win32_OperatingSystem for the suite mask and product type).
    /// </summary>
    public class OperatingSystemInfo
    {
        public static int OSMajorVersion()
        {
            return System.Environment.OSVersion.Version.Major;
        }

        public static int OSMinorVersion()
        {
            return System.Environment.OSVersion.Version.Minor;
        }

        public static int OSSuiteMask()
        {
            return QueryOperatingSystem("SuiteMask");
        }

        public static int OSProductType()
        {
            return QueryOperatingSystem("ProductType");
        }

        /// <summary>
        /// A number of Win32_OperatingSystem, 0 when WMI does not give it
        /// </summary>
        private static int QueryOperatingSystem(string property)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementBaseObject os in searcher.Get())
                    {
                        return Convert.ToInt32(os[property] ?? 0);
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }
    }
}
