// Stand-in for the Vantage service SDK's device information (Evritra.VantageService.Utilities.DeviceInformation):
// this machine's firmware, processor, OS and memory, read from what Mono can see (the kernel's DMI and
// /proc files, Environment, the registry). The environment variable DMI_FOLDER names another folder of DMI files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    public interface IProcessorInfo
    {
        string Name { get; }
        string Vendor { get; }
        string ProcessorType { get; }
        string AddressWidth { get; }
        string ProcessorArchitecture { get; }
    }

    public interface IDeviceTag
    {
        Dictionary<string, string> DeviceTags { get; }
    }

    public static class Device
    {
        public static IRegistryQuery Registry { get; } = new RegistryHelper();
        public static ISmbInfo Smbios { get; } = new SmbInfo();
        public static IProcessorInfo Processor { get; } = new ProcessorInfo();
        public static IOsInfo Os { get; } = new OsInfo();
        public static IMemoryUsage MemoryUsage => new MemoryInfo();
        public static IDeviceTag Tag { get; } = new DeviceTag();

        private const string DmiFolder = "/sys/class/dmi/id/";
        private const string DmiFolderVariable = "DMI_FOLDER";

        internal static string Dmi(string name)
        {
            try
            {
                return File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable(DmiFolderVariable) ?? DmiFolder, name)).Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private sealed class SmbInfo : ISmbInfo
        {
            public string Manufacturer => Dmi("sys_vendor");
            public string Mtm => Dmi("product_name");
            public string Mt => Mtm.Length >= 4 ? Mtm.Substring(0, 4) : Mtm;
            public string BiosVersion => Dmi("bios_version");
            public string BiosDate => Dmi("bios_date");
            public string EcVersion => Dmi("ec_firmware_release");
            public string Sku => Dmi("product_sku");
            public string Family => Dmi("product_family");
            public string Brand => Dmi("product_version").Split(' ').FirstOrDefault() ?? string.Empty;
            public string SubBrand => Dmi("product_version");
            public string EvritraEnclosureType => Dmi("chassis_type");
            public string EvritraSerialNumber => Dmi("product_serial");
            public string EvritraDeviceId => Dmi("product_uuid");
            public IList<MemoryDevice> Memorys => null;
        }

        private sealed class ProcessorInfo : IProcessorInfo
        {
            private static string CpuInfo(string field) =>
                ReadLines("/proc/cpuinfo").Where(l => l.StartsWith(field)).Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault() ?? string.Empty;

            public string Name => CpuInfo("model name");
            public string Vendor => CpuInfo("vendor_id");
            public string ProcessorType => RuntimeInformation.ProcessArchitecture.ToString();
            public string AddressWidth => Environment.Is64BitOperatingSystem ? "64" : "32";

            /// <summary>Win32_Processor's Architecture code: 0 x86, 5 ARM, 9 x64, 12 ARM64.</summary>
            public string ProcessorArchitecture
            {
                get
                {
                    switch (RuntimeInformation.OSArchitecture)
                    {
                        case Architecture.X86: return "0";
                        case Architecture.Arm: return "5";
                        case Architecture.X64: return "9";
                        default: return "12";
                    }
                }
            }
        }

        private sealed class OsInfo : IOsInfo
        {
            private const string CurrentVersionKey = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

            public string OsName => Registry.QueryValue(CurrentVersionKey, "ProductName") ?? Environment.OSVersion.VersionString;
            public string OsFullVersion => Environment.OSVersion.Version.ToString();
            public string OsSku => Registry.QueryValue(CurrentVersionKey, "EditionID") ?? string.Empty;
            public string OsBitness => Environment.Is64BitOperatingSystem ? "64" : "32";

            public DateTime FirstRunDate =>
                long.TryParse(Registry.QueryValue(CurrentVersionKey, "InstallDate"), out long seconds)
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime
                    : Directory.GetCreationTime(Path.GetPathRoot(Path.GetTempPath()));

            public string CurrentLocale => CultureInfo.CurrentCulture.Name;
            public string CurrentGeo => RegionInfo.CurrentRegion.TwoLetterISORegionName;
            public bool IsSMode => false;
        }

        private sealed class MemoryInfo : IMemoryUsage
        {
            private static ulong MemInfo(string field) =>
                ReadLines("/proc/meminfo").Where(l => l.StartsWith(field + ":"))
                    .Select(l => ulong.Parse(l.Substring(field.Length + 1).Replace("kB", string.Empty).Trim()) * 1024).FirstOrDefault();

            public ulong TotalSizeInBytes => MemInfo("MemTotal");
            public ulong AvaliableSizeInBytes => MemInfo("MemAvailable");
        }

        /// <summary>The device's tags: the values under the service's DeviceTags key.</summary>
        private sealed class DeviceTag : IDeviceTag
        {
            public Dictionary<string, string> DeviceTags =>
                Registry.QueryAll(@"HKLM\SOFTWARE\Evritra\VantageService\DeviceTags") ?? new Dictionary<string, string>();
        }

        private static IEnumerable<string> ReadLines(string file) => File.Exists(file) ? File.ReadAllLines(file) : new string[0];
    }
}

namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios
{
    using System.Collections.Generic;

    public interface ISmbInfo
    {
        string Manufacturer { get; }
        string Mtm { get; }
        string Mt { get; }
        string BiosVersion { get; }
        string BiosDate { get; }
        string EcVersion { get; }
        string Sku { get; }
        string Family { get; }
        string Brand { get; }
        string SubBrand { get; }
        string EvritraEnclosureType { get; }
        string EvritraSerialNumber { get; }
        string EvritraDeviceId { get; }
        IList<MemoryDevice> Memorys { get; }
    }

    public class MemoryDevice
    {
        public string MemoryType { get; set; }
        public string SerialNumber { get; set; }
        public string SizeInByte { get; set; }
    }
}

namespace Evritra.VantageService.Utilities.DeviceInformation.OS
{
    using System;

    public interface IOsInfo
    {
        string OsName { get; }
        string OsFullVersion { get; }
        string OsSku { get; }
        string OsBitness { get; }
        DateTime FirstRunDate { get; }
        string CurrentLocale { get; }
        string CurrentGeo { get; }
        bool IsSMode { get; }
    }

    public interface IMemoryUsage
    {
        ulong TotalSizeInBytes { get; }
        ulong AvaliableSizeInBytes { get; }
    }
}
