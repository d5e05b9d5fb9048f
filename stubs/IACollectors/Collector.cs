// Stand-in for IA's native collectors of the sections Installed_Software, Firmware_Information,
// DEVICE_DRIVERS_AND_SERVICES and DEVICE_MANAGER_SETTINGS (Windows programs not in this tree): one .NET collector of
// IA's CLTTYPE 0, like GaltaNo. IA runs a collector once for all the sections metadata.xml gives it, and RegularStub calls
// every public static Execute of its assembly, so this one Execute writes the four sections, with the tables and columns
// that the engine's EgatherParser reads, from the WMI stand-in (Win32_PnPEntity, Win32_PnPSignedDriver,
// Win32_SystemDriver, Win32_BIOS) and the registry's uninstall keys.
using Microsoft.Win32;
using Provider.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace IACollectors
{
    public static class Collector
    {
        private static XmlHelper helper;

        /// <summary>The instances of the class; none when the repository has no such class.</summary>
        private static List<ManagementBaseObject> Query(string className)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from " + className))
                    return searcher.Get().Cast<ManagementBaseObject>().ToList();
            }
            catch (ManagementException)
            {
                return new List<ManagementBaseObject>();
            }
        }

        private static string Text(ManagementBaseObject obj, string name)
        {
            return obj?[name] is string[] list ? string.Join(",", list) : Convert.ToString(obj?[name], CultureInfo.InvariantCulture);
        }

        /// <summary>The driver's date (a CIM datetime) in the format.</summary>
        private static string Date(ManagementBaseObject driver, string format)
        {
            string date = Text(driver, "DriverDate");
            return date.Length < 8 ? string.Empty : DateTime.ParseExact(date.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture).ToString(format, CultureInfo.InvariantCulture);
        }

        private static void Table(string section, string table, int cols)
        {
            helper.CreateSection(section);
            helper.CreateTable(table);
            helper.InsertCols(cols);
        }

        private static void EndTable()
        {
            helper.CloseTable();
            helper.CloseSection();
        }

        /// <summary>A row of STR items: column, value, column, value, ...</summary>
        private static void Row(string id, params string[] items)
        {
            helper.CreateRow(id);
            for (int i = 0; i < items.Length; i += 2)
                helper.InsertSTR(items[i], items[i + 1]);
            helper.CloseRow();
        }

        public static int Execute(string path)
        {
            try
            {
                helper = new XmlHelper();
                helper.CreateXml(path);
                List<ManagementBaseObject> devices = Query("Win32_PnPEntity");
                Dictionary<string, ManagementBaseObject> drivers = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
                foreach (ManagementBaseObject driver in Query("Win32_PnPSignedDriver"))
                    drivers[Text(driver, "DeviceID")] = driver;
                Func<ManagementBaseObject, ManagementBaseObject> driverOf = device => device != null && drivers.TryGetValue(Text(device, "DeviceID"), out ManagementBaseObject driver) ? driver : null;

                Table("Installed Software", "Software shown by Add/Remove Programs", 1);
                foreach (string key in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                    using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(key))
                        foreach (string productCode in uninstall?.GetSubKeyNames() ?? new string[0])
                            Row(string.Empty, "Product Code", productCode);
                EndTable();

                Table("Firmware Information", "Firmware Information", 3);
                foreach (ManagementBaseObject bios in Query("Win32_BIOS"))
                    Row("System Bios", "Version", Text(bios, "SMBIOSBIOSVersion"));
                foreach (ManagementBaseObject firmware in devices.Where(d => string.Equals(Text(d, "PNPClass"), "Firmware", StringComparison.OrdinalIgnoreCase)))
                    Row(string.Empty, "Description", Text(firmware, "Name"), "HardwareIDs", Text(firmware, "HardwareID"), "FirmwareVersion", Text(driverOf(firmware), "DriverVersion"));
                EndTable();

                // a driver's version and date are those of the signed driver of a device it serves
                Table("DEVICE DRIVERS AND SERVICES", "Device Drivers", 4);
                foreach (ManagementBaseObject service in Query("Win32_SystemDriver"))
                {
                    ManagementBaseObject driver = driverOf(devices.FirstOrDefault(d => string.Equals(Text(d, "Service"), Text(service, "Name"), StringComparison.OrdinalIgnoreCase)));
                    Row(string.Empty, "Service", Text(service, "Name"), "Version", Text(driver, "DriverVersion"), "Path", Text(service, "PathName"), "Timestamp", Date(driver, "MM/dd/yyyy HH:mm:ss"));
                }
                EndTable();

                Table("DEVICE MANAGER SETTINGS", "Device Manager Hardware IDs", 5);
                foreach (ManagementBaseObject device in devices)
                {
                    ManagementBaseObject driver = driverOf(device);
                    Row(string.Empty, "HardwareID", Text(device, "HardwareID"), "CompatibleIDs", Text(device, "CompatibleID"),
                        "ProviderName", Text(driver, "DriverProviderName"), "DriverDate", Date(driver, "yyyy-MM-dd"), "DriverVersion", Text(driver, "DriverVersion"));
                }
                EndTable();
            }
            catch (Exception)
            {
                return 1;
            }
            finally
            {
                helper.CloseXml();
            }
            return 0;
        }
    }
}
