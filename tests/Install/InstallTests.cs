using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Program.Tests.Engine;
using Program.Tests.Scan;
using Tvsu.Beans;
using Xunit;

namespace Program.Tests.Install
{
    /// <summary>
    /// SuSdk's install of scanned updates: each installer is downloaded into the session (DownloadTests), checked and run.
    /// </summary>
    public class InstallTests
    {
        static string Status(string id, UpdateStatus status)
        {
            return id + " " + status;
        }

        static Dictionary<string, string> History()
        {
            var rows = new Dictionary<string, string>();
            using (var connection = new SQLiteConnection("Data Source=" + ScanMachine.HistoryDb))
            {
                connection.Open();
                using (var reader = new SQLiteCommand("select id, status from updatehistory where id like 'ins%'", connection).ExecuteReader())
                    while (reader.Read())
                        rows[reader.GetString(0)] = reader.GetString(1);
            }
            return rows;
        }

        [Fact]
        public void TheInstallersRunAndTheirResultIsRecorded()
        {
            using (var machine = new InstallMachine())
            {
                machine.Add("insaud01", 0, "0 3010");
                machine.Add("insvid01", 5, "0 3010");

                using (var engine = new EngineDomain<InstallEngine>())
                {
                    engine.Engine.Scan();
                    Assert.Equal(new[] { Status("insaud01", UpdateStatus.INSTALL_SUCCESSFUL), Status("insvid01", UpdateStatus.INSTALL_FAILED) },
                        engine.Engine.Install(new[] { "insaud01", "insvid01" }));
                }
                Assert.True(File.Exists(machine.Mark("insaud01")));
                Assert.Equal(new[] { "idle", "insaud01=installed", "insvid01=installfailed" }, InstallMachine.Tasks());
                Assert.Contains("<ReturnCode>5</ReturnCode>", File.ReadAllText(InstallMachine.TaskList, Encoding.Unicode));
                Assert.Equal(new Dictionary<string, string> { { "insaud01", "InstallSuccess" }, { "insvid01", "InstallFailed" } }, History());
            }
        }

        [Fact]
        public void APackageThatRebootsLeavesTheRestToContinueAfterTheRestart()
        {
            using (var machine = new InstallMachine())
            {
                machine.Add("insbio01", 0, reboot: "1");
                machine.Add("insbio02", 0, reboot: "1");

                using (var engine = new EngineDomain<InstallEngine>())
                {
                    engine.Engine.Scan();
                    Assert.Contains(Status("insbio02", UpdateStatus.INSTALL_AFTER_REBOOT), engine.Engine.Install(new[] { "insbio01", "insbio02" }));
                    Assert.Equal(new[] { "installing", "insbio01=installed", "insbio02=pendinginstall" }, InstallMachine.Tasks());
                    Assert.False(File.Exists(machine.Mark("insbio02")));
                    Assert.EndsWith("Rendavan.exe\" CONTINUEINSTALL SHOWGUI", engine.Engine.ContinueAfterReboot());

                    engine.Engine.ContinueToInstall();
                    Assert.Equal(new[] { "idle", "insbio01=installed", "insbio02=installed" }, InstallMachine.Tasks());
                    Assert.True(File.Exists(machine.Mark("insbio02")));
                }
            }
        }

        [Fact]
        public void DeferredUpdatesAreInstalledLater()
        {
            using (var machine = new InstallMachine())
            {
                machine.Add("insaud01", 0);
                machine.Add("insvid01", 0);

                using (var engine = new EngineDomain<InstallEngine>())
                {
                    engine.Engine.Scan();
                    Assert.Equal(new[] { Status("insaud01", UpdateStatus.INSTALL_SUCCESSFUL), Status("insvid01", UpdateStatus.DEFERRED) },
                        engine.Engine.Install(new[] { "insaud01" }, "insvid01"));
                    Assert.False(File.Exists(machine.Mark("insvid01")));

                    Assert.Equal(new[] { Status("insvid01", UpdateStatus.INSTALL_SUCCESSFUL) }, engine.Engine.InstallDeferred());
                }
                Assert.True(File.Exists(machine.Mark("insvid01")));
            }
        }

        [Fact]
        public void TheReadmeAndLicenceDownloadIntoThePackageFolder()
        {
            using (var machine = new InstallMachine())
            {
                string folder = Path.Combine(machine.Scan.Repository.Folder, "insaud01");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "readme.txt"), "read me");
                File.WriteAllText(Path.Combine(folder, "license.txt"), "licence");
                machine.Add("insaud01", 0, docs: "<Readmes default=\"EN\"><File id=\"EN\" name=\"readme.txt\" size=\"7\"/></Readmes>"
                    + "<Licenses default=\"EN\"><File id=\"EN\" name=\"license.txt\" size=\"7\"/></Licenses>");

                string[] docs;
                using (var engine = new EngineDomain<InstallEngine>())
                {
                    engine.Engine.Scan();
                    docs = engine.Engine.Docs("insaud01");
                }
                Assert.Equal(new[] { "readme.txt", "license.txt" }.Select(f => Path.Combine(InstallMachine.SessionFolder("insaud01"), f)), docs);
                Assert.Equal(new[] { "read me", "licence" }, docs.Select(File.ReadAllText));
            }
        }
    }
}
