using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Evritra.TELREVEX.IA.IA;
using Microsoft.Win32;
using Source.Provider;
using Xunit;

namespace Program.Tests.IA
{
    /// <summary>
    /// ia.exe through its Main (IAMain.GatherMachineInfo). IA works in its program's folder (beside Program.dll):
    /// its level.xml and metadata.xml are put back and its registry keys removed after each test.
    /// </summary>
    public class IATests : IDisposable
    {
        const string IAKey = @"SOFTWARE\Evritra\TELREVEX\IA";
        const string SnapshotKey = IAKey + @"\Snapshot";
        const string DriverKey = @"SYSTEM\CurrentControlSet\Services\tvthper";
        static readonly string ProgramFolder = Path.GetDirectoryName(new Uri(typeof(IAMain).Assembly.CodeBase).LocalPath);

        readonly string folder = ProgramStart.NewFolder();
        readonly string metadata = File.ReadAllText(Path.Combine(ProgramFolder, "metadata.xml"));
        readonly string level = File.ReadAllText(Path.Combine(ProgramFolder, "level.xml"));

        public IATests()
        {
            string wmi = Path.Combine(folder, "wmi.json");
            File.WriteAllText(wmi, @"{ ""root\\cimv2"": {
                ""Win32_ComputerSystem"": [ { ""Name"": ""PC-7"", ""Manufacturer"": ""Maker"", ""Model"": ""M 20"", ""UserName"": ""DOM\\ann"" } ],
                ""Win32_BIOS"": [ { ""SerialNumber"": ""SN42"", ""Caption"": ""N1ET"", ""SMBIOSBIOSVersion"": ""N1ET70WW"" } ],
                ""Win32_PnPEntity"": [ { ""DeviceID"": ""PCI\\VEN_8086&DEV_A0C8\\3&1"", ""Service"": ""IntcAudioBus"", ""HardwareID"": [ ""PCI\\VEN_8086&DEV_A0C8"" ] },
                    { ""DeviceID"": ""UEFI\\RES_{DA606454}\\0"", ""PNPClass"": ""Firmware"", ""HardwareID"": [ ""UEFI\\RES_{DA606454}"" ] } ],
                ""Win32_PnPSignedDriver"": [ { ""DeviceID"": ""PCI\\VEN_8086&DEV_A0C8\\3&1"", ""DriverVersion"": ""10.29.0.5152"", ""DriverDate"": ""20210312000000.******+000"" },
                    { ""DeviceID"": ""UEFI\\RES_{DA606454}\\0"", ""DriverVersion"": ""1.45"" } ],
                ""Win32_SystemDriver"": [ { ""Name"": ""IntcAudioBus"", ""PathName"": ""C:\\Windows\\system32\\drivers\\IntcAudioBus.sys"" } ] } }");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", wmi);
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", folder);
        }

        public void Dispose()
        {
            File.WriteAllText(Path.Combine(ProgramFolder, "metadata.xml"), metadata);
            File.WriteAllText(Path.Combine(ProgramFolder, "level.xml"), level);
            Registry.LocalMachine.DeleteSubKeyTree(IAKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(DriverKey, false);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", null);
        }

        /// <summary>Runs ia.exe with the arguments; returns what it printed.</summary>
        string Ia(params string[] args)
        {
            TextWriter stdout = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                ProgramStart.Run("ia", folder, args);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        static string[] Row(XElement gathered, string table, int row = 0)
        {
            return gathered.Elements("SECTION").Elements("TABLE").Single(t => (string)t.Attribute("ID") == table)
                .Elements("ROW").ElementAt(row).Elements().Select(e => (string)e.Attribute("ID") + "=" + e.Value).ToArray();
        }

        [Fact]
        public void SectionWritesTheSectionsThroughTheirCollectors()
        {
            using (RegistryKey app = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7A3C1E55-0D1B-4C2A}"))
            {
                app.SetValue("DisplayName", "Test app");
            }
            string output;
            try
            {
                output = Ia("-filename" + Path.Combine(folder, "out"), "-section", "GALTANO", "Installed_Software", "Firmware_Information",
                    "DEVICE_DRIVERS_AND_SERVICES", "DEVICE_MANAGER_SETTINGS");
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7A3C1E55-0D1B-4C2A}");
            }

            XElement gathered = XElement.Load(Path.Combine(folder, "out.XML"));
            Assert.Equal("1.00.0000.0", (string)gathered.Element("GATHERER_VERSION"));
            Assert.Equal(new[] { "GALTANO", "Installed Software", "Firmware Information", "DEVICE DRIVERS AND SERVICES", "DEVICE MANAGER SETTINGS" },
                gathered.Elements("SECTION").Select(s => (string)s.Attribute("ID")));
            Assert.Contains("Computer Name=PC-7", Row(gathered, "GaltaNo"));
            Assert.Contains("System Serial Number=SN42", Row(gathered, "GaltaNo"));
            // Mono's registry keeps a key's name in lower case
            Assert.Contains("Product Code={7A3C1E55-0D1B-4C2A}", Row(gathered, "Software shown by Add/Remove Programs"), StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "Version=N1ET70WW" }, Row(gathered, "Firmware Information"));
            Assert.Equal(new[] { "Description=", @"HardwareIDs=UEFI\RES_{DA606454}", "FirmwareVersion=1.45" }, Row(gathered, "Firmware Information", 1));
            Assert.Equal(new[] { "Service=IntcAudioBus", "Version=10.29.0.5152", @"Path=C:\Windows\system32\drivers\IntcAudioBus.sys", "Timestamp=03/12/2021 00:00:00" },
                Row(gathered, "Device Drivers"));
            Assert.Equal(new[] { @"HardwareID=PCI\VEN_8086&DEV_A0C8", "CompatibleIDs=", "ProviderName=", "DriverDate=2021-03-12", "DriverVersion=10.29.0.5152" },
                Row(gathered, "Device Manager Hardware IDs"));
            Assert.Contains("GALTANO " + new string('.', 32) + "OK", output);
            Assert.Contains("DEVICE_MANAGER_SETTINGS " + new string('.', 16) + "OK", output);
        }

        [Fact]
        public void FullScanWritesLevelFiveIntoTheVendorModelSerialFile()
        {
            string output = Ia();

            string path = output.Split('\n').Single(l => l.StartsWith("Output file: ")).Substring(13).Trim();
            Assert.StartsWith("Maker_M 20_SN42_", Path.GetFileName(path));
            Assert.Contains("BIOS Version=N1ET", Row(XElement.Load(path), "GaltaNo"));
            File.Delete(path);
        }

        [Fact]
        public void LevelListsItsSectionsAndTables()
        {
            Assert.EndsWith("GALTANO", Ia("-level", "1", "-listsections").Trim());
            Assert.EndsWith("DEVICE_MANAGER_SETTINGS\n    Device_Manager_Hardware_IDs", Ia("-listtables").Trim().Replace("\r", ""));
        }

        [Fact]
        public void RegisterUnregisterAndDeleteACollectorManifest()
        {
            string manifest = Path.Combine(folder, "probe.ccd");
            File.WriteAllText(manifest, "<CCD_MANIFEST><CCD_NAME>PROBE</CCD_NAME><FILES><FILE ID=\"0\">Probe.dll</FILE></FILES></CCD_MANIFEST>");
            string collector = Path.Combine(ProgramFolder, "Probe.dll");
            File.WriteAllText(collector, "native collector");
            try
            {
                Ia("-register", manifest);

                XElement probe = XElement.Load(Path.Combine(ProgramFolder, "metadata.xml")).Elements("SECTION")
                    .Single(s => (string)s.Attribute("ID") == "PROBE");
                Assert.Equal("Probe 2", (string)probe.Attribute("CLTNAME") + " " + (string)probe.Attribute("CLTTYPE"));
                Assert.True(File.Exists(Path.Combine(ProgramFolder, "custom", "Probe", "Probe.dll")));
                Assert.EndsWith("DEVICE_MANAGER_SETTINGS\nPROBE", Ia("-listsections").Trim().Replace("\r", ""));
                Assert.Contains("already in the metafile", Ia("-register", manifest));

                Ia("-unregister", manifest, "-delete", manifest);

                Assert.DoesNotContain("PROBE", File.ReadAllText(Path.Combine(ProgramFolder, "metadata.xml")));
                Assert.DoesNotContain("PROBE", File.ReadAllText(Path.Combine(ProgramFolder, "level.xml")));
                Assert.False(Directory.Exists(Path.Combine(ProgramFolder, "custom", "Probe")));
            }
            finally
            {
                File.Delete(collector);
                Directory.Delete(Path.Combine(ProgramFolder, "custom"), true);
            }
        }

        [Fact]
        public void InstallCreatesTheDriverServiceKeyAndUninstallRemovesIt()
        {
            Ia("-install");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DriverKey))
            {
                Assert.Equal(1, key.GetValue("Start"));
                Assert.Equal(@"System32\drivers\tvtdrv.sys", key.GetValue("ImagePath"));
            }

            Ia("-uninstall");
            Assert.Null(Registry.LocalMachine.OpenSubKey(DriverKey));
        }

        [Fact]
        public void HardwareIdWithoutAnIdStillCollectsTheSection()
        {
            Ia("-filename" + Path.Combine(folder, "all"), "-section", "GALTANO", "-hardwareid");

            Assert.Contains("Computer Name=PC-7", Row(XElement.Load(Path.Combine(folder, "all.XML")), "GaltaNo"));
        }

        [Fact]
        public void TheFileNameMayFollowItsSwitchApart()
        {
            Ia("-filename", Path.Combine(folder, "apart"), "-section", "GALTANO");

            Assert.Contains("Computer Name=PC-7", Row(XElement.Load(Path.Combine(folder, "apart.XML")), "GaltaNo"));
        }

        [Fact]
        public void AnUnsignedProgramCollectorIsNotRun()
        {
            string collect = Path.Combine(ProgramFolder, "IA", "local", "collect");
            File.Copy(Path.Combine(collect, "GaltaNo.dll"), Path.Combine(collect, "Unsigned.exe"), true);
            File.WriteAllText(Path.Combine(ProgramFolder, "metadata.xml"),
                metadata.Replace("</META>", "<SECTION ID=\"UNSIGNED\" CLTNAME=\"Unsigned\" CLTTYPE=\"3\" /></META>"));
            try
            {
                string output = Ia("-filename" + Path.Combine(folder, "out"), "-section", "UNSIGNED", "-hardwareid", "X");

                Assert.Contains("UNSIGNED " + new string('.', 31) + "FAILED", output);
                Assert.Null(XElement.Load(Path.Combine(folder, "out.XML")).Element("SECTION"));
                Assert.False(File.Exists(Path.Combine(ProgramFolder, "test.xml")));
            }
            finally
            {
                File.Delete(Path.Combine(collect, "Unsigned.exe"));
            }
        }

        [Fact]
        public void SnapshotsAreCreatedLockedBaselinedListedAndTheOldestUnlockedReplaced()
        {
            Directory.CreateDirectory(Path.Combine(ProgramFolder, "local", "scans"));
            Registry.LocalMachine.DeleteSubKeyTree(SnapshotKey, false);
            Registry.LocalMachine.CreateSubKey(SnapshotKey).Close();
            string before = Environment.CurrentDirectory;
            Environment.CurrentDirectory = ProgramFolder;
            try
            {
                SnapshotManager snapshots = SnapshotManager.Instance();
                int first = snapshots.CreateSnapshot(1);
                snapshots.SetBaseline(first);
                int second = snapshots.CreateSnapshot(1);
                Assert.Equal(new[] { first, second }, snapshots.GetSnapIndexs());
                Assert.Equal(first, snapshots.GetBaseline());
                Assert.Contains("Computer Name=PC-7", Row(XElement.Load(snapshots.GetPath(first)), "GaltaNo"));
                string secondPath = snapshots.GetPath(second);

                snapshots.CreateSnapshot(1);
                snapshots.CreateSnapshot(1);
                int fifth = snapshots.CreateSnapshot(1);

                Assert.Equal(4, snapshots.GetSnapIndexs().Length);
                Assert.Equal(second, fifth);
                Assert.False(File.Exists(secondPath));
                Assert.True(File.Exists(snapshots.GetPath(first)));
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SnapshotKey))
                    Assert.Equal(1, key.GetValue("lockedcount"));
            }
            finally
            {
                Environment.CurrentDirectory = before;
                Directory.Delete(Path.Combine(ProgramFolder, "local"), true);
            }
        }

        [Fact]
        public void AnUnknownOptionPrintsTheUsage()
        {
            string output = Ia("-unknown");

            Assert.Contains("Usage: ia.exe", output);
            Assert.DoesNotContain("Output file", output);
        }

        [Fact]
        public void AMissingSectionIsReportedAndTheOthersStillWritten()
        {
            string output = Ia("-filename" + Path.Combine(folder, "out"), "-section", "NOSUCH", "GALTANO");

            Assert.Contains("NOSUCH " + new string('.', 33) + "FAILED", output);
            Assert.Equal(new[] { "GALTANO" }, XElement.Load(Path.Combine(folder, "out.XML")).Elements("SECTION")
                .Select(s => (string)s.Attribute("ID")));
        }
    }
}
