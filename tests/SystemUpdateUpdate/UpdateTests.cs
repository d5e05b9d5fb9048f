using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using Program.Tests.Engine;
using Program.Tests.Install;
using Program.Tests.Scan;
using Tvsu.UpdateHistory;
using Xunit;

namespace Program.Tests.SystemUpdateUpdate
{
    /// <summary>
    /// The add-in's search, download and install commands through AddinEntry.HandleRequest, on the machine of a local
    /// repository (InstallMachine), whose packages' installers are downloaded into the session: insaud01 (applicable by
    /// the PnP id of the machine's audio device) whose installer succeeds, insvid01 whose installer exits with 5.
    /// </summary>
    public class UpdateTests
    {
        static string Item(string id) => "{\"packageID\":\"" + id + "\",\"action\":\"DownloadAndInstall\"}";

        static string Install(params string[] ids) => "{\"updateList\":[" + string.Join(",", ids.Select(Item)) + "]}";

        static T OnMachine<T>(Func<InstallMachine, UpdateAddin, T> run, Action<InstallMachine> setUp = null)
        {
            using (var machine = new InstallMachine())
            {
                machine.Add("insaud01", 0, rules: ScanMachine.OnAudioDevice);
                machine.Add("insvid01", 5);
                setUp?.Invoke(machine);
                using (var domain = new EngineDomain<UpdateAddin>())
                {
                    domain.Engine.Start();
                    return run(machine, domain.Engine);
                }
            }
        }

        [Fact]
        public void TheAvailableUpdatesAndFirmwareAreTheRepositorysApplicableUpdatesWithTheirDetails()
        {
            var (updates, firmware, critical) = OnMachine((machine, addin) =>
                (JObject.Parse(addin.Send("Get-AvailableUpdates", "{\"language\":\"en\"}")), JObject.Parse(addin.Send("Get-AvailableFirmware", "{\"language\":\"en\"}")),
                JObject.Parse(addin.Send("Get-CriticalUpdateNumber", "{\"retrievalMethod\":\"UseCache\",\"language\":\"en\"}"))),
                // a firmware update by the hardware id of the machine's firmware
                machine => machine.Add("insbio01", 0, rules: ScanMachine.OnFirmware));

            Assert.Equal("0", (string)updates["status"]);
            JToken audio = updates["updateList"].Single(u => (string)u["packageID"] == "insaud01");
            Assert.Equal(new[] { "INSAUD01", "insaud01 update", "1.0.0.0", "2026-11-02", "Evritra", "Driver", "CRITICAL", "40" },
                new[] { "packageName", "packageDesc", "packageVersion", "packageReleaseDate", "packageVendor", "packageType", "packageSeverity", "diskSpaceRequired" }.Select(n => (string)audio[n]));
            Assert.Equal(new[] { "insaud01", "insbio01", "insvid01" }, updates["updateList"].Select(u => (string)u["packageID"]).OrderBy(i => i));
            // the engine has no filter of its own for firmware: the same updates
            Assert.Equal(updates["updateList"].Select(u => (string)u["packageID"]).OrderBy(i => i), firmware["updateList"].Select(u => (string)u["packageID"]).OrderBy(i => i));
            // the critical ones of the search just made
            Assert.Equal("Success", (string)critical["status"]);
            Assert.Equal("3", (string)critical["criticalUpdateNumber"]);
        }

        [Fact]
        public void AForcedCountOfCriticalUpdatesWithNoUpdateAvailableIsZero()
        {
            JObject critical = OnMachine((machine, addin) =>
                JObject.Parse(addin.Send("Get-CriticalUpdateNumber", "{\"retrievalMethod\":\"ForceRefresh\",\"language\":\"en\"}")),
                machine => { machine.Scan.Repository.Remove("insaud01"); machine.Scan.Repository.Remove("insvid01"); });

            Assert.Equal("Success", (string)critical["status"]);
            Assert.Equal("0", (string)critical["criticalUpdateNumber"]);
        }

        [Fact]
        public void AnUpdateWithoutASeverityIsAvailable()
        {
            JObject updates = OnMachine((machine, addin) => JObject.Parse(addin.Send("Get-AvailableUpdates", "{\"language\":\"en\"}")),
                machine => { machine.Scan.Repository.Remove("insaud01"); machine.Scan.Repository.Remove("insvid01"); machine.Scan.Repository.Add("insnos01", ScanMachine.Applies, severity: null); });

            Assert.Equal("0", (string)updates["status"]);
            Assert.Equal(new[] { "insnos01" }, updates["updateList"].Select(u => (string)u["packageID"]));
        }

        [Fact]
        public void TheUpdatesAreDownloadedAndInstalledWithProgressThenTheStatusTellsTheirStates()
        {
            var (answer, progress, status) = OnMachine((machine, addin) =>
            {
                addin.Send("Get-AvailableUpdates", "{\"language\":\"en\"}");
                return (JObject.Parse(addin.Send("Do-DownloadAndInstallUpdates", Install("insaud01", "insvid01"))), addin.Progress(),
                    JObject.Parse(addin.Send("Get-UpdateStatus", "{\"reportProgress\":\"true\"}")));
            });

            Assert.Equal("1", (string)answer["status"]); // one failed
            Assert.Equal(new[] { "insaud01 Success", "insvid01 InstallFailed" }, answer["updateResultList"].Select(r => r["packageID"] + " " + r["actionResult"]));
            Assert.Contains(progress, p => p.Contains("\"downloadNumber\""));
            Assert.Equal("idle", (string)status["status"]);
            Assert.Equal(new[] { "insaud01 installed", "insvid01 install-failed" }, status["updateTaskList"].Select(p => p["packageID"] + " " + p["packageState"]));
        }

        [Fact]
        public void DownloadAndInstallOfAnIdNotAvailableChangesNothing()
        {
            var (answer, tasks, marked) = OnMachine((machine, addin) =>
            {
                addin.Send("Get-AvailableUpdates", "{\"language\":\"en\"}");
                return (JObject.Parse(addin.Send("Do-DownloadAndInstallUpdates", Install("nosuch01"))), InstallMachine.Tasks(), File.Exists(machine.Mark("insaud01")));
            });

            Assert.Equal("20", (string)answer["status"]); // no update status to report: EXCEPTION_IN_APPLICATION
            Assert.Equal(new[] { "idle" }, tasks);
            Assert.False(marked);
        }

        [Fact]
        public void ARunningDownloadIsPausedResumedAndCancelled()
        {
            var (controls, answer, stage) = OnMachine((machine, addin) =>
            {
                // one byte at a time, so the 16 MB installer's download runs for seconds
                addin.LocalRepositoryBlockSize("1");
                addin.Send("Get-AvailableUpdates", "{\"language\":\"en\"}");
                addin.SendAsync("Do-DownloadAndInstallUpdates", Install("insbig01"));
                // bytes downloaded: the installer's copy runs (a report of 0 bytes can come before it starts)
                addin.WaitForProgress("\"downloadSize\":\"[1-9]");
                Func<string, string> control = c => (string)JObject.Parse(addin.Send("Do-ControlUpdateProgress", "{\"control\":{\"type\":\"" + c + "\"}}"))["control"]["status"];
                string paused = control("PauseDownload"), resumed;
                // the engine refuses to resume until its download has stopped at the pause
                while ((resumed = control("ResumeDownload")) == "Failure" && paused == "Success")
                    Thread.Sleep(10);
                return (new[] { paused, resumed, control("CancelDownload") }, JObject.Parse(addin.Sent()), InstallMachine.Tasks());
            }, machine =>
            {
                string folder = Path.Combine(machine.Scan.Repository.Folder, "insbig01");
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, "setup.exe"), new byte[16 << 20]);
                machine.Scan.Repository.Add("insbig01", ScanMachine.Applies, installerName: "setup.exe");
            });

            Assert.Equal(new[] { "Success", "Success", "Success" }, controls);
            // the cancel clears the task's packages, and the run, on a thread of its own, answers after that (20: no update
            // status to report) or just before it, with the cancelled package and no result
            JToken[] results = (answer["updateResultList"] ?? new JArray()).ToArray();
            Assert.Equal(results.Length == 0 ? "20" : "0", (string)answer["status"]);
            Assert.All(results, r => Assert.Equal("insbig01 ", r["packageID"] + " " + r["actionResult"]));
            Assert.Equal(new[] { "idle" }, stage);
        }

        [Fact]
        public void TheAutoUpdateTheHelperHandedOverInstallsTheRequestedUpdates()
        {
            var (answer, tasks, audio, video) = OnMachine((machine, addin) =>
            {
                string answered = addin.Send("Do-AutoUpdate", "{\"include\":[\"insaud01\"]}");
                for (int wait = 0; wait < 300 && !File.Exists(machine.Mark("insaud01")); wait++)
                    Thread.Sleep(100);
                addin.Send("Get-UpdateStatus", "{\"reportProgress\":\"true\"}"); // waits for the run's end
                return (answered, InstallMachine.Tasks(), File.Exists(machine.Mark("insaud01")), File.Exists(machine.Mark("insvid01")));
            }, machine => File.WriteAllText(InstallMachine.TaskList, "<UpdateTaskList><Stage>Task_Received</Stage></UpdateTaskList>"));

            Assert.Equal("{\"status\":\"0\"}", answer);
            Assert.Equal(new[] { "idle", "insaud01=installed" }, tasks);
            Assert.True(audio);
            Assert.False(video);
        }

        [Fact]
        public void TheRollbackRunsTheRollbackProgramForEachHardwareIdOfTheUpdate()
        {
            string folder = ProgramStart.NewFolder();
            using (var signer = new AuthenticodeSigner())
            {
                var (answer, rolledBack) = OnMachine((machine, addin) =>
                {
                    string program = Path.Combine(addin.Installed(), "resources", "DiRollbackDriver64", "DiRollbackDriver64.exe");
                    Directory.CreateDirectory(Path.GetDirectoryName(program));
                    AuthenticodeSigner.Compile(program, "System.IO.File.AppendAllText(@\"" + folder + "/ids\", args[0] + \";\"); return 0;");
                    signer.Sign(program);
                    try
                    {
                        return (JObject.Parse(addin.Send("Do-RollbackUpdate", "{\"packageId\":\"insvid01\"}")), File.ReadAllText(Path.Combine(folder, "ids")));
                    }
                    finally
                    {
                        Directory.Delete(Path.GetDirectoryName(program), true);
                    }
                }, machine =>
                {
                    // an earlier install of the driver on the devices it matched
                    using (Stream history = File.Create(Path.Combine(global::Telrevex.Util.Utilities.AddinDataFolder, @"session\UpdateHistory.xml")))
                        new XmlSerializer(typeof(List<DetailedUpdateHistory>)).Serialize(history, new List<DetailedUpdateHistory>
                        {
                            new DetailedUpdateHistory { Id = "insvid01", Status = "Installed", HardwareId = @"PCI\VEN_8086&DEV_A0C8,USB\VID_17EF&PID_3083," }
                        });
                });

                Assert.Equal("Success", (string)answer["status"]);
                Assert.Equal(@"PCI\VEN_8086&DEV_A0C8;USB\VID_17EF&PID_3083;", rolledBack);
            }
        }
    }
}
