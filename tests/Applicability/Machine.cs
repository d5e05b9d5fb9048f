using System;
using System.IO;
using Microsoft.Win32;
using Tvsu.Beans;

namespace Program.Tests.Applicability
{
    /// <summary>
    /// The machine as the applicability tests give it: Windows 11 and BIOS N1ET70WW in a WMI repository of their own
    /// (WMI_REPOSITORY), the service's folder (VANTAGE_CONFIG_ROOT) and the registry key HKLM\SOFTWARE\ProgramTests\Applicability,
    /// all removed again by Dispose; update descriptors are written to a folder of the test.
    /// </summary>
    sealed class Machine : IDisposable
    {
        public const string Key = @"SOFTWARE\ProgramTests\Applicability";
        public const string HklmKey = @"HKLM\" + Key;
        public static readonly string JsonDll = typeof(Newtonsoft.Json.JsonConvert).Assembly.Location;   // file version 13.0.3

        public readonly string Folder = ProgramStart.NewFolder();
        readonly string currentDirectory = Environment.CurrentDirectory;

        public Machine()
        {
            string wmi = Path.Combine(Folder, "wmi.json");
            File.WriteAllText(wmi, @"{ ""root\\cimv2"": {
                ""Win32_OperatingSystem"": [ { ""Version"": ""10.0.22631"", ""OSType"": 18, ""ProductType"": 1 } ],
                ""Win32_BIOS"": [ { ""SMBIOSBIOSVersion"": ""N1ET70WW"" } ] } }");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", wmi);
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", Folder);
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
        }

        /// <summary>Sets a value of the test's registry key.</summary>
        public void SetValue(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>An update read from a descriptor of the package (Reboot, Severity and rules as XML) in its own folder.</summary>
        public Update Descriptor(string name, string version, string body)
        {
            string path = Path.Combine(Folder, name, name + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><?pcdDescriptor version=\"0230\"?>"
                + "<Package id=\"" + name.ToLowerInvariant() + "01\" name=\"" + name + "\" version=\"" + version + "\">"
                + "<Title default=\"EN\"><Desc id=\"EN\">" + name + "</Desc></Title>" + body + "</Package>");
            using (FileStream stream = File.OpenRead(path))
            {
                return new Update(path, stream);
            }
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = currentDirectory;
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", null);
        }
    }
}
