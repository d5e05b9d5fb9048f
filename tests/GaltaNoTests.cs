using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Program.Tests
{
    public class GaltaNoTests
    {
        [Fact]
        public void MainWritesTheGaltaNoSectionWithBothTables()
        {
            string folder = ProgramStart.NewFolder();

            ProgramStart.Run("GaltaNo", folder);

            XDocument doc = XDocument.Load(Path.Combine(folder, "test.xml"));
            XElement section = doc.Root.Element("SECTION");
            Assert.Equal("GATHERED_DATA", doc.Root.Name.LocalName);
            Assert.Equal("GALTANO", (string)section.Attribute("ID"));
            var tables = section.Elements("TABLE").ToDictionary(t => (string)t.Attribute("ID"));
            Assert.Equal("7", (string)tables["GaltaNo"].Element("COLS"));
            Assert.Equal("8", (string)tables["Operating System"].Element("COLS"));
            Assert.Equal("1", (string)tables["GaltaNo"].Element("ROWS"));
            Assert.Equal("1", (string)tables["Operating System"].Element("ROWS"));
        }

        [Fact]
        public void MainWritesTheWmiValuesIntoTheirColumnsAndUnknownForAnEmptyOne()
        {
            string folder = ProgramStart.NewFolder();
            string repository = Path.Combine(folder, "wmi.json");
            File.WriteAllText(repository, @"{ ""root\\cimv2"": {
                ""Win32_ComputerSystem"": [ { ""Name"": ""PC-7"", ""Manufacturer"": ""Maker"", ""Model"": """", ""UserName"": ""DOM\\ann"" } ],
                ""Win32_BIOS"": [ { ""SerialNumber"": ""SN 42"", ""Caption"": ""Default System BIOS"", ""Version"": ""N1ET 1.2"" } ],
                ""Win32_ComputerSystemProduct"": [ { ""UUID"": ""1234-ABCD"" } ],
                ""Win32_Processor"": [ { ""Architecture"": 9, ""AddressWidth"": 64, ""Description"": ""Intel64 Family 6"" } ],
                ""Win32_OperatingSystem"": [ { ""Manufacturer"": ""Microsoft Corporation"", ""Caption"": ""Microsoft Windows 11 Pro"",
                    ""Version"": ""10.0.22631"", ""BuildNumber"": ""22631"", ""CSDVersion"": null, ""OSType"": 18,
                    ""ServicePackMajorVersion"": 0, ""ServicePackMinorVersion"": 0 } ] } }");
            string before = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
            try
            {
                ProgramStart.Run("GaltaNo", folder);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", before);
            }

            var tables = XDocument.Load(Path.Combine(folder, "test.xml")).Root.Element("SECTION").Elements("TABLE")
                .ToDictionary(t => (string)t.Attribute("ID"), t => t.Element("ROW").Elements()
                    .Select(e => e.Name + " " + (string)e.Attribute("ID") + "=" + e.Value).ToArray());
            Assert.Equal(new[] { "STR Computer Name=PC-7", "ASC System Vendor=Maker", "ASC System Model=Unknown",
                "ASC System Serial Number=SN 42", "ASC BIOS Version=N1ET 1.2", "STR Current User=ann", "ASC UUID=1234ABCD" },
                tables["GaltaNo"]);
            Assert.Equal(new[] { "ASC Vendor=Microsoft Corporation", "ASC Name=Microsoft Windows 11 Pro", "ASC Version=10.0",
                "ASC Build=22631", "ASC Service Level=", "ASC OS=WIN11", "ASC CPU Architecture=x64",
                "ASC CPU Address Width=64", "STR CPU Family=Intel64 Family 6" },
                tables["Operating System"]);
        }
    }
}
