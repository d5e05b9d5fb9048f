using System;
using System.IO;
using System.Threading;
using Telrevex.XmlPackageProcessor;
using Tvsu.Beans;
using Tvsu.Environment;
using Xunit;

namespace Program.Tests.Applicability
{
    /// <summary>
    /// A descriptor's DetectInstall, Dependencies, DetectVersion and SeverityOverride rules on this machine, through
    /// Update.LoadUpdateDetector as the co-requisite processor calls it (the engine's egather is IA run in-process).
    /// </summary>
    public class RuleTests : IDisposable
    {
        readonly Machine machine = new Machine();

        public void Dispose()
        {
            machine.Dispose();
        }

        /// <summary>Installed when the registry records version 2 and no broken install; needs Windows 11, BIOS N1ET65WW or
        /// later, Newtonsoft.Json 13 and the registry key; critical when the registry flags a security fix.</summary>
        Update Audio()
        {
            return machine.Descriptor("Audio", "2.0.0.0", "<Severity type=\"Recommended\"/><SeverityOverride type=\"Critical\">"
                + "<_RegistryKeyValue type=\"RK_DWORD\" key=\"" + Machine.HklmKey + "\" keyName=\"Security\" keyValue=\"1\"/></SeverityOverride>"
                + "<DetectVersion type=\"DetectRegistryVersion\"><RegistryVersion key=\"" + Machine.HklmKey + "\" valueName=\"Version\"/></DetectVersion>"
                + "<DetectInstall><And><_RegistryKeyValue key=\"" + Machine.HklmKey + "\" keyName=\"Version\" version=\"2.0.0.0^\"/>"
                + "<Not><_RegistryKey>" + Machine.HklmKey + @"\Broken</_RegistryKey></Not></And></DetectInstall>"
                + "<Dependencies><And><_OS><OS>WIN11</OS></_OS><_Bios><Level>N1ET65WW^</Level></_Bios>"
                + "<_FileVersion file=\"" + Machine.JsonDll + "\" version=\"13.0^\"/><_RegistryKey>" + Machine.HklmKey + "</_RegistryKey></And></Dependencies>");
        }

        [Fact]
        public void AnUpdateWhoseRulesHoldIsApplicable()
        {
            machine.SetValue("Version", "1.5.0.0");
            machine.SetValue("Security", 1);
            Update update = Audio();

            update.LoadUpdateDetector();

            Assert.False(update.Detector.DetectInstalled);
            Assert.True(update.Detector.DetectDependence);
            Assert.True(update.Detector.DetectCriticalVersion);
            Assert.Equal("1.5.0.0", update.Package.InstalledVersion);
            Assert.Equal(SeverityType.Critical, update.Package.Severity.Type);
        }

        [Fact]
        public void AnUpdateWhoseRulesFailIsNotApplicable()
        {
            machine.SetValue("Version", "2.0.0.0");
            machine.SetValue("Security", 0);
            Update installed = Audio();
            Update other = machine.Descriptor("Video", "1.0", "<Dependencies><_OS><OS>WIN10</OS></_OS><_Bios><Level>N1ET80WW^</Level></_Bios>"
                + "<_FileVersion file=\"" + Machine.JsonDll + "\" version=\"14.0^\"/><Not><_RegistryKey>" + Machine.HklmKey + "</_RegistryKey></Not></Dependencies>");

            installed.LoadUpdateDetector();
            other.LoadUpdateDetector();

            Assert.True(installed.Detector.DetectInstalled);
            Assert.False(installed.Detector.DetectCriticalVersion);
            Assert.Equal(SeverityType.Recommended, installed.Package.Severity.Type);
            Assert.False(other.Detector.DetectDependence);

            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Machine.Key + @"\Broken").Dispose();
            installed.LoadUpdateDetector();
            Assert.False(installed.Detector.DetectInstalled);
        }

        /// <summary>A detection method of a descriptor version the engine does not know.</summary>
        class _FutureElement : DetectionMethodElement
        {
            public override string ElementName
            {
                get { return "_Future"; }
            }
        }

        [Fact]
        public void AnUnknownRuleKindIsReportedNotThrown()
        {
            Update update = machine.Descriptor("Future", "1.0", "<DetectInstall><_RegistryKey>" + Machine.HklmKey + "</_RegistryKey></DetectInstall>");
            RuleElement rule = new RuleElement(RuleType.Or);
            rule.Rules.Add(new _FutureElement());
            update.Package.DetectInstall.Rule = rule;
            string metricsEnabled = EnvironmentManager.Instance.MetricsEnabled;
            EnvironmentManager.Instance.MetricsEnabled = "YES";
            try
            {
                update.LoadUpdateDetector();
            }
            finally
            {
                EnvironmentManager.Instance.MetricsEnabled = metricsEnabled;
            }

            Assert.False(update.Detector.DetectInstalled);
            string telemetry = Path.Combine(machine.Folder, "Telemetry", "SystemUpdate.jsonl");
            for (int i = 0; i < 50 && !File.Exists(telemetry); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains("\"Name\":\"ApplicabilityException\"", File.ReadAllText(telemetry));
            Assert.Contains("\"DetectMethod\":\"_Future\"", File.ReadAllText(telemetry));
        }
    }
}
