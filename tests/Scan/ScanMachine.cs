using System;
using System.IO;
using Microsoft.Win32;
using Program.Tests.Engine;
using Telrevex.Util;

namespace Program.Tests.Scan
{
    /// <summary>
    /// The machine a scan runs on, as the engine learns it without test.properties: its firmware's DMI files (the vendor
    /// EVRITRA, MTM 20XWCTO1WW; DMI_FOLDER) and its WMI repository (WMI_REPOSITORY: Windows 10, a Realtek audio device and
    /// the system firmware with their drivers); the registry key the descriptors' rules look at, the engine's settings and
    /// a repository. Dispose removes them and what the scans left in the engine's session (its database, history, update
    /// cache and package folders).
    /// </summary>
    sealed class ScanMachine : IDisposable
    {
        public const string Key = @"SOFTWARE\ProgramTests\Scan";
        public const string HklmKey = @"HKLM\" + Key;
        /// <summary>Descriptor rules that hold on the machine, and rules that fail.</summary>
        public const string Applies = "<Dependencies><_RegistryKey>" + HklmKey + "</_RegistryKey></Dependencies>";
        public const string DoesNotApply = "<Dependencies><_RegistryKey>" + HklmKey + @"\Missing</_RegistryKey></Dependencies>";
        /// <summary>Rules that hold by a PnP id of the machine's audio device, and by its firmware's hardware id and version.</summary>
        public const string OnAudioDevice = @"<Dependencies><_PnPID>HDAUDIO\FUNC_01&amp;VEN_10EC&amp;DEV_0257</_PnPID></Dependencies>";
        public const string OnFirmware = @"<Dependencies><_Firmware version=""^1.45""><HardwareID>UEFI\RES_{DA606454-9DF2-481D-9861-0B470D3EC63D}</HardwareID></_Firmware></Dependencies>";
        const string Wmi = @"{ ""root\\cimv2"": {
            ""Win32_OperatingSystem"": [ { ""Version"": ""10.0.19045"", ""OSType"": 18, ""ProductType"": 1 } ],
            ""Win32_BIOS"": [ { ""SMBIOSBIOSVersion"": ""N32ET86W (1.62 )"" } ],
            ""Win32_PnPEntity"": [
                { ""DeviceID"": ""HDAUDIO\\FUNC_01&VEN_10EC&DEV_0257\\4&1"", ""PNPClass"": ""MEDIA"", ""Service"": ""IntcAzAudAddService"",
                  ""HardwareID"": [ ""HDAUDIO\\FUNC_01&VEN_10EC&DEV_0257&SUBSYS_17AA2258"", ""HDAUDIO\\FUNC_01&VEN_10EC&DEV_0257"" ], ""CompatibleID"": [ ""HDAUDIO\\FUNC_01"" ] },
                { ""DeviceID"": ""UEFI\\RES_{DA606454-9DF2-481D-9861-0B470D3EC63D}\\0"", ""Name"": ""System Firmware"", ""PNPClass"": ""Firmware"",
                  ""HardwareID"": [ ""UEFI\\RES_{DA606454-9DF2-481D-9861-0B470D3EC63D}&REV_1450"", ""UEFI\\RES_{DA606454-9DF2-481D-9861-0B470D3EC63D}"" ] } ],
            ""Win32_PnPSignedDriver"": [
                { ""DeviceID"": ""HDAUDIO\\FUNC_01&VEN_10EC&DEV_0257\\4&1"", ""DriverVersion"": ""6.0.9500.1"", ""DriverDate"": ""20240115000000.******+000"", ""DriverProviderName"": ""Realtek"" },
                { ""DeviceID"": ""UEFI\\RES_{DA606454-9DF2-481D-9861-0B470D3EC63D}\\0"", ""DriverVersion"": ""1.45"", ""DriverDate"": ""20231201000000.******+000"" } ],
            ""Win32_SystemDriver"": [ { ""Name"": ""IntcAzAudAddService"", ""PathName"": ""C:\\Windows\\system32\\drivers\\RTKVHD64.sys"" } ] } }";
        // the engine names its database and history files in the session folder with "\": one file name each here
        public static readonly string UpdatesJson = Path.Combine(Utilities.AddinDataFolder, @"session\updates.json");
        public static readonly string HistoryDb = Path.Combine(Utilities.AddinDataFolder, @"session\update_history.db");
        /// <summary>The vendor's catalog for 20XW on Windows 10 where a scan keeps it.</summary>
        public static readonly string Catalog = Path.Combine(Utilities.AddinDataFolder, "session", "20XW_Win10.xml");
        static readonly string Session = Path.Combine(Utilities.AddinDataFolder, "session");

        public readonly Repository Repository = new Repository();
        readonly EngineSettings settings;
        readonly string folder = ProgramStart.NewFolder();

        /// <summary>The machine with the engine's appSettings (the repository's folder is {0}).</summary>
        public ScanMachine(string appSettings = "<add key=\"RepositoryLocation\" value=\"{0}\"/>")
        {
            CleanSession();
            Utilities.CreateSystemAddinDataFolder();
            File.WriteAllText(Path.Combine(folder, "sys_vendor"), "EVRITRA");
            File.WriteAllText(Path.Combine(folder, "product_name"), "20XWCTO1WW");
            File.WriteAllText(Path.Combine(folder, "wmi.json"), Wmi);
            Environment.SetEnvironmentVariable("DMI_FOLDER", folder);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(folder, "wmi.json"));
            Registry.LocalMachine.CreateSubKey(Key).Dispose();
            settings = new EngineSettings(string.Format(appSettings, Repository.Folder));
        }

        static void CleanSession()
        {
            foreach (string file in new[] { UpdatesJson, HistoryDb, Path.Combine(Session, "DeviceUpdateCache.json") })
                File.Delete(file);
            foreach (string folder in new[] { Utilities.AddinDataFolder, Session })
                foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*20XW_Win10*") : new string[0])
                    File.Delete(file);
            if (Directory.Exists(Path.Combine(Session, "Repository")))
                Directory.Delete(Path.Combine(Session, "Repository"), true);
        }

        public void Dispose()
        {
            settings.Dispose();
            Repository.Dispose();
            Environment.SetEnvironmentVariable("DMI_FOLDER", null);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            CleanSession();
        }
    }
}
