using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Telrevex.XmlPackageProcessor;
using Xunit;

namespace Program.Tests.PackageModel
{
    public class PackageModelTests
    {
        const string Descriptor =
            "<?xml version='1.0' encoding='UTF-8'?><?pcdDescriptor version=\"0230\"?>" +
            "<Package id='n2aud01w' name='AUDIO_DRIVER' version='6.0.1.8'>" +
            "<Title default='EN'><Desc id='EN'>Audio Driver</Desc><Desc id='FR'>Pilote audio</Desc></Title>" +
            "<Severity type='Critical'/><Reboot type='REBOOT_DELAYED'/><PackageType type='DRIVER'/>" +
            "<Install type='CMD' rc='0 3010' default='EN'><Cmdline id='EN'>setup.exe -s</Cmdline></Install>" +
            "<DetectInstall><And><_Driver version='6.0.1.8^'><HardwareID>HDAUDIO\\FUNC_01</HardwareID></_Driver>" +
            "<Not><_RegistryKey>HKLM\\SOFTWARE\\Audio\\Broken</_RegistryKey></Not></And></DetectInstall>" +
            "<Dependencies><Or><_PnPID>HDAUDIO\\FUNC_01&amp;VEN_10EC</_PnPID>" +
            "<And><_OS><OS>WIN10</OS><OS>WIN11</OS></_OS><_Bios><Level>N2ET50WW^</Level></_Bios></And></Or></Dependencies>" +
            "<Files><Installers><File name='audio.exe' crc='3f2a' size='2048'/></Installers>" +
            "<Readmes default='FR'><File id='FR' name='audio_fr.txt' crc='11aa' size='10'/></Readmes></Files></Package>";

        const string Schema =
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='Package'><xs:complexType>" +
            "<xs:sequence><xs:any processContents='skip' minOccurs='0' maxOccurs='unbounded'/></xs:sequence>" +
            "<xs:attribute name='id' type='xs:string' use='required'/><xs:anyAttribute processContents='skip'/>" +
            "</xs:complexType></xs:element></xs:schema>";

        static string WriteFile(string name, string text)
        {
            string path = Path.Combine(ProgramStart.NewFolder(), name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Loads a descriptor as the engine's DataBase and Update do</summary>
        static PackageElement Load(string xml)
        {
            string file = WriteFile("package.xml", xml);
            using (PackageProcessor processor = new PackageProcessor())
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                processor.File = file;
                processor.LoadFromFile(stream);
                return processor.Package;
            }
        }

        [Fact]
        public void TheDescriptorLoadsIntoThePackageTheEngineReads()
        {
            PackageElement package = Load(Descriptor);

            Assert.Equal("n2aud01w", package.Id);
            Assert.Equal("6.0.1.8", package.Version);
            Assert.Equal("230", package.PCDDescriptorVersion);
            Assert.Equal("Pilote audio", package.Title.Descs[1].Value);
            Assert.Equal(Language.FR, package.Title.Descs[1].Id);
            Assert.Equal(SeverityType.Critical, package.Severity.Type);
            Assert.Equal(RebootType.REBOOT, package.Reboot.Type);
            Assert.Equal(PackageType.DRIVER, package.PackageType.Type);
            Assert.Equal(InstallType.CMD, package.Install.Type);
            Assert.Equal("setup.exe -s", package.Install.Cmdline[0].Commad);
            Assert.Equal("0 3010", package.Install.RC);
            Assert.Equal("", package.Install.RCcancel);
            Assert.Equal(2048, package.DownloadSize);
            Assert.Equal(FileListType.README, package.Files.Readmes.Type);
            Assert.Equal(Language.FR, package.Files.Readmes.Default);

            IRule detectInstall = package.DetectInstall.Rule;
            Assert.Equal(RuleType.And, detectInstall.RuleType);
            _DriverElement driver = Assert.IsType<_DriverElement>(detectInstall.Rules[0]);
            Assert.Equal(new[] { "HDAUDIO\\FUNC_01" }, driver.HardwareID);
            Assert.Equal("6.0.1.8^", driver.Version);
            Assert.Null(driver.Level);
            Assert.False(driver.HasDate);
            Assert.Equal("Not", detectInstall.Rules[1].ElementName);
            Assert.Equal("HKLM\\SOFTWARE\\Audio\\Broken", ((_RegistryKeyElement)detectInstall.Rules[1].Rules[0]).Key);

            IRule dependencies = package.Dependencies.Rule;
            Assert.Equal(RuleType.Or, dependencies.RuleType);
            Assert.Equal("_PnPID", dependencies.Rules[0].ElementName);
            Assert.Equal("HDAUDIO\\FUNC_01&VEN_10EC", ((_PnPIDElement)dependencies.Rules[0]).PnPId);
            Assert.Equal(new[] { "WIN10", "WIN11" }, ((_OSElement)dependencies.Rules[1].Rules[0]).OsNames);
            Assert.Equal(new[] { "N2ET50WW^" }, ((_BiosElement)dependencies.Rules[1].Rules[1]).Level);
        }

        [Fact]
        public void ThePackageWritesBackToXmlThatLoadsToTheSame()
        {
            PackageElement package = Load(Descriptor);

            string xml = package.ToString();
            PackageElement reloaded = Load(xml);

            Assert.Equal(package, reloaded);
            Assert.Equal(xml, reloaded.ToString());
            Assert.Contains("<Reboot type=\"", xml);
            Assert.Equal(RebootType.REBOOT, reloaded.Reboot.Type);
            Assert.NotEqual(package, Load(Descriptor.Replace("WIN11", "WIN7")));
        }

        [Fact]
        public void ThePackageRoundTripsThroughTheEnginesJsonDatabase()
        {
            PackageElement package = Load(Descriptor);
            var tables = new[] { new Dictionary<string, PackageElement> { { package.Id + package.Version, package } }, new Dictionary<string, PackageElement>() };

            string stored = JsonConvert.SerializeObject(tables);
            PackageElement loaded = JsonConvert.DeserializeObject<Dictionary<string, PackageElement>[]>(stored)[0]["n2aud01w6.0.1.8"];

            Assert.Equal(package, loaded);
            Assert.Equal(package.ToString(), loaded.ToString());
            Assert.IsType<_DriverElement>(loaded.DetectInstall.Rule.Rules[0]);
            Assert.Equal(Language.FR, loaded.Files.Readmes.Default);
        }

        [Fact]
        public void TheDescriptorIsValidatedAgainstItsSchemaAndItsVersionIsRead()
        {
            string schema = WriteFile("package.xsd", Schema);

            Assert.True(PackageProcessor.ValidateDescriptor(WriteFile("valid.xml", Descriptor), schema));
            Assert.False(PackageProcessor.ValidateDescriptor(WriteFile("noid.xml", Descriptor.Replace("id='n2aud01w' ", "")), schema));
            Assert.Equal("230X", Load(Descriptor.Replace("0230", "0230x")).PCDDescriptorVersion);
            Assert.Equal("229", Load(Descriptor.Replace("<?pcdDescriptor version=\"0230\"?>", "")).PCDDescriptorVersion);
            Assert.Equal("InvalidVersion", Load(Descriptor.Replace("?><Package", "?><?pcd version=\"0230\"?><Package")).PCDDescriptorVersion);
        }

        [Fact]
        public void AnInvalidDescriptorRaisesThePackageExceptions()
        {
            Assert.Throws<InvalidPackageException>(() => Load("<Package id='x'><Title>"));
            Assert.Throws<InvalidPackageException>(() => Load("<Update id='x'/>"));
            Assert.Throws<InvalidPackageException>(() => Load(Descriptor.Replace("_PnPID", "_Telepathy")));
            Assert.Throws<InvalidPackageException>(() => Load(Descriptor.Replace("REBOOT_DELAYED", "SOMETIMES")));
            Assert.Throws<InvalidPackageException>(() => Load(Descriptor.Replace("'DRIVER'", "'9'")));
            Assert.Throws<RequiredFileNotFoundException>(() => PackageProcessor.ValidateDescriptor(Path.Combine(ProgramStart.NewFolder(), "none.xml"), "none.xsd"));
        }

        [Fact]
        public void AValueIsNamedByAnyOfItsNamesOrItsNumber()
        {
            PackageElement package = Load(Descriptor.Replace("'REBOOT_DELAYED'", "'3'").Replace("type='CMD'", "type='commandline'"));

            Assert.Equal(RebootType.RebootDelayed, package.Reboot.Type);
            Assert.Equal(RebootType.Required, package.Reboot.Type);
            Assert.Equal(InstallType.CMD, package.Install.Type);
        }
    }
}
