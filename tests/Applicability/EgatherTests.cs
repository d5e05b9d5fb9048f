using System;
using System.IO;
using System.Linq;
using Telrevex.Util;
using Tvsu.Beans;
using Tvsu.Egather;
using Tvsu.Gur;
using Xunit;

namespace Program.Tests.Applicability
{
    /// <summary>
    /// egather: the engine runs IA's sections in-process into the session's egather folder; EgatherParser answers the
    /// rules' questions from an egather XML.
    /// </summary>
    public class EgatherTests : IDisposable
    {
        static readonly string EgatherFolder = Path.Combine(Utilities.AddinDataFolder, "session", "egather");

        readonly Machine machine = new Machine();

        public void Dispose()
        {
            machine.Dispose();
        }

        [Fact]
        public void EgatherAndEgatherMinimalRunIaIntoTheSessionFolder()
        {
            EgatherManager.InvalidateEgather();
            File.Delete(Path.Combine(EgatherFolder, "sysreco.XML"));
            File.Delete(Path.Combine(EgatherFolder, "sysrecomin.XML"));

            EgatherParser complete = EgatherManager.Egather;
            EgatherParser minimal = EgatherManager.EgatherMinimal;

            Assert.Contains("<GATHERED_DATA>", File.ReadAllText(Path.Combine(EgatherFolder, "sysreco.XML")));
            Assert.Contains("<GATHERED_DATA>", File.ReadAllText(Path.Combine(EgatherFolder, "sysrecomin.XML")));
            Assert.Same(complete, EgatherManager.Egather);
            Assert.Same(minimal, EgatherManager.EgatherMinimal);
            EgatherManager.InvalidateEgather();
            Assert.NotSame(complete, EgatherManager.Egather);
        }

        const string Gathered = @"<?xml version=""1.0"" encoding=""utf-8""?>
<GATHERED_DATA><GATHERER_VERSION>1.00.0000.0</GATHERER_VERSION>
<SECTION ID=""Firmware Information""><TABLE ID=""Firmware Information"">
  <ROW ID=""System Bios""><STR ID=""Version"">N1ET70WW (1.45 )</STR></ROW>
  <ROW ID=""1""><STR ID=""HardwareIDs"">UEFI\RES_{DA606454},ACPI\LEN0033</STR><STR ID=""FirmwareVersion"">1.45</STR></ROW></TABLE></SECTION>
<SECTION ID=""DEVICE MANAGER SETTINGS""><TABLE ID=""Device Manager Hardware IDs"">
  <ROW ID=""1""><STR ID=""HardwareID"">HDAUDIO\FUNC_01&amp;VEN_10EC&amp;DEV_0257,HDAUDIO\FUNC_01&amp;VEN_10EC</STR><STR ID=""CompatibleIDs"">HDAUDIO\FUNC_01</STR>
    <STR ID=""ProviderName"">Realtek</STR><STR ID=""DriverDate"">1-15-2024</STR><STR ID=""DriverVersion"">6.0.9500.1</STR></ROW></TABLE></SECTION>
<SECTION ID=""DEVICE DRIVERS AND SERVICES""><TABLE ID=""Device Drivers"">
  <ROW ID=""1""><STR ID=""Service"">RTKVHD64</STR><STR ID=""Version"">6.0.9500.1</STR><STR ID=""Path"">C:\Windows\system32\drivers\RTKVHD64.sys</STR>
    <STR ID=""Timestamp"">01/15/2024 10:00:00</STR></ROW></TABLE></SECTION>
<SECTION ID=""Installed Software""><TABLE ID=""Software shown by Add/Remove Programs"">
  <ROW ID=""1""><STR ID=""Product Code"">{7A3C1E55-0D1B-4C2A-9E0B-2F6D3E4A5B6C}</STR></ROW></TABLE></SECTION>
</GATHERED_DATA>";

        [Fact]
        public void TheParserAnswersTheRulesQuestions()
        {
            string file = Path.Combine(machine.Folder, "sysreco.XML");
            File.WriteAllText(file, Gathered);
            EgatherParser parser = new EgatherParser(file);
            Update update = machine.Descriptor("Audio", "6.0.9600.1", "<Dependencies><And><_PnPID>HDAUDIO\\FUNC_01&amp;VEN_10EC</_PnPID>"
                + "<_Driver serviceName=\"RTKVHD64\" version=\"^6.0.9500.1\"/><_AddRemovePrograms><Id>{7A3C1E55-0D1B-4C2A-9E0B-2F6D3E4A5B6C}</Id></_AddRemovePrograms>"
                + "<_PnPID>HDAUDIO\\FUNC_01,DEV_0257</_PnPID><Not><_PnPID>PCI\\VEN_8086</_PnPID></Not></And></Dependencies>");
            GUR2 gur = new GUR2();
            gur.SetXmlDescriptor(update);
            gur.EGatherParser = parser;
            string matchedHardwareId = string.Empty;

            Assert.Equal("N1ET70WW (1.45 )", parser.BIOSVersion);
            Assert.Equal("WIN11", parser.OS);
            Assert.Equal(new[] { @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0257", @"HDAUDIO\FUNC_01&VEN_10EC", @"HDAUDIO\FUNC_01" }, parser.PnPIDs);
            Assert.Equal("6.0.9500.1", parser.DeviceInformationList.Single().DriverVersion);
            Assert.Equal(@"C:\Windows\system32\drivers\RTKVHD64.sys", parser.DriverInfo.Single().DriverPath);
            Assert.Equal(new[] { @"UEFI\RES_{DA606454}", @"ACPI\LEN0033" }, parser.FirmwareInformationList.Single().HardwareIds);
            Assert.True(gur.EvaluateDependencies(false, ref matchedHardwareId));
        }
    }
}
