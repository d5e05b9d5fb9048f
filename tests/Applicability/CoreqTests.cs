using System;
using System.IO;
using Microsoft.Win32;
using Telrevex.XmlPackageProcessor;
using Tvsu.Beans;
using Tvsu.Coreq;
using Tvsu.Environment;
using Tvsu.Gur;
using Xunit;

namespace Program.Tests.Applicability
{
    /// <summary>
    /// Co-requisites and the order of install: Audio needs Chipset (its _Coreq) installed first, Bios stands alone.
    /// </summary>
    public class CoreqTests : IDisposable
    {
        readonly Machine machine = new Machine();
        readonly Update audio, chipset, bios;

        public CoreqTests()
        {
            Registry.LocalMachine.CreateSubKey(Machine.Key).Dispose();
            audio = machine.Descriptor("Audio", "2.0", "<Severity type=\"Recommended\"/><Reboot type=\"NEVER\"/>"
                + "<SeverityOverride type=\"Critical\"><_RegistryKey>" + Machine.HklmKey + "</_RegistryKey></SeverityOverride>"
                + "<DetectInstall><_RegistryKey>" + Machine.HklmKey + @"\Audio</_RegistryKey></DetectInstall>"
                + "<Dependencies><And><_Coreq name=\"Chipset\" version=\"1.0^\"/><_OS><OS>WIN11</OS></_OS></And></Dependencies>");
            chipset = machine.Descriptor("Chipset", "1.2", "<Severity type=\"Recommended\"/><Reboot type=\"REBOOT_DELAYED\"/>"
                + "<DetectInstall><_RegistryKey>" + Machine.HklmKey + @"\Chipset</_RegistryKey></DetectInstall>"
                + "<Dependencies><_OS><OS>WIN11</OS></_OS></Dependencies>");
            bios = machine.Descriptor("Bios", "1.0", "<Severity type=\"Critical\"/><Reboot type=\"NEVER\"/>"
                + "<DetectInstall><_Bios><Level>N1ET75WW^</Level></_Bios></DetectInstall><Dependencies><_Bios><Level>N1ET60WW^</Level></_Bios></Dependencies>");
        }

        public void Dispose()
        {
            GUR2.CandidateUpdates = null;
            EnvironmentManager.CurrentUapVersion = string.Empty;
            machine.Dispose();
        }

        [Fact]
        public void ACoreqComesBeforeItsDependantWhichKeepsItsSeverity()
        {
            Update[] ordered = new CoreqProcessor().ProcessUpdates(new[] { audio, bios, chipset });

            Assert.Equal(new[] { "Chipset" }, new CoreqLoader(Path.Combine(audio.LocalPath, audio.FileName)).CoreqNames);
            Assert.Equal(new[] { bios, chipset, audio }, ordered);
            Assert.Equal(new[] { chipset }, audio.Detector.CoreqUpdates);
            Assert.Equal(SeverityType.Critical, audio.Package.Severity.Type);
        }

        [Fact]
        public void AnInstalledCoreqIsLeftOut()
        {
            Registry.LocalMachine.CreateSubKey(Machine.Key + @"\Chipset").Dispose();

            Update[] ordered = new CoreqProcessor().ProcessUpdates(new[] { audio, bios, chipset });

            Assert.Equal(new[] { bios, audio }, ordered);
            Assert.Null(audio.Detector.CoreqUpdates);
        }

        [Fact]
        public void ADelayedRebootPackageAndItsDependantsAreDroppedForAnOldVantage()
        {
            EnvironmentManager.CurrentUapVersion = "4.14.1.0";
            Update[] found = new CoreqProcessor().ProcessUpdates(new[] { audio, bios, chipset });
            EnvironmentManager.CurrentUapVersion = "4.13.153.0";

            Update[] toInstall = new OrderOfInstallProcessor().ProcessUpdates(found);

            Assert.Equal(3, found.Length);
            Assert.Equal(new[] { bios }, toInstall);
        }
    }
}
