using System;
using System.IO;
using System.Linq;
using Program.Tests.Engine;
using Program.Tests.Scan;
using Xunit;

namespace Program.Tests.Install
{
    /// <summary>
    /// SuSdk's download of the selected updates' installers into their folders of the session, from a local repository:
    /// each is downloaded into its ".$tmp" part, which kernel32's MoveFileEx renames into place when it is finished.
    /// </summary>
    public class DownloadTests
    {
        static string Part(string id)
        {
            return Path.Combine(InstallMachine.SessionFolder(id), "setup.exe.$tmp");
        }

        [Fact]
        public void InstallersDownloadIntoTheSessionWithTheirCrcChecked()
        {
            using (var machine = new InstallMachine())
            {
                foreach (string id in new[] { "insaud01", "insvid01", "insbio01" })
                    machine.Add(id, 0);
                machine.Downloaded("insvid01");
                Directory.CreateDirectory(InstallMachine.SessionFolder("insbio01"));
                File.WriteAllText(Path.Combine(InstallMachine.SessionFolder("insbio01"), "setup.exe"), "a corrupt installer");
                string installer = Path.Combine(machine.Scan.Repository.Folder, "insaud01", "setup.exe");

                using (var engine = new EngineDomain<InstallEngine>())
                {
                    engine.Engine.Scan();
                    string[] downloaded = engine.Engine.Download("insaud01", "insvid01", "insbio01");

                    // the installer there with its CRC is kept; the others, the corrupt one deleted, are downloaded
                    Assert.Equal(new[] { "insaud01", "insbio01", "insvid01" }, downloaded.Select(u => u.Split(' ')[0]).OrderBy(i => i));
                    Assert.Equal(new[] { "downloading", "insaud01=downloaded", "insbio01=downloaded", "insvid01=downloaded" }, InstallMachine.Tasks());
                }
                foreach (string id in new[] { "insaud01", "insbio01" })
                {
                    Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Path.Combine(InstallMachine.SessionFolder(id), "setup.exe")));
                    Assert.False(File.Exists(Part(id)) || File.Exists(Part(id) + ".cfg"));
                }
            }
        }

        /// <summary>A package whose installer is data of the given size (more than one block of the download).</summary>
        static byte[] AddLargePackage(InstallMachine machine, string id, int size)
        {
            byte[] installer = new byte[size];
            new Random(size).NextBytes(installer);
            Directory.CreateDirectory(Path.Combine(machine.Scan.Repository.Folder, id));
            File.WriteAllBytes(Path.Combine(machine.Scan.Repository.Folder, id, "setup.exe"), installer);
            machine.Scan.Repository.Add(id, ScanMachine.Applies, installerName: "setup.exe");
            return installer;
        }

        [Fact]
        public void ARunningDownloadPausesAndResumesFromItsPart()
        {
            using (var machine = new InstallMachine())
            {
                byte[] installer = AddLargePackage(machine, "insaud01", 40000);
                string record = Part("insaud01") + ".cfg", crc = ";" + Repository.Sha256(installer);

                using (var engine = new EngineDomain<InstallEngine>())
                {
                    engine.Engine.Scan();
                    engine.Engine.StartDownload("insaud01");

                    Assert.True(engine.Engine.Pause());
                    Assert.True(engine.Engine.IsTaskRunning());

                    // resumed once paused, it waits at its report of the part it resumes from, before it writes again:
                    // the record and the part the pause left after its first block (8192 bytes)
                    engine.Engine.Resume();
                    Assert.Equal("8192" + crc, File.ReadAllText(record));
                    Assert.Equal(installer.Take(8192), File.ReadAllBytes(Part("insaud01")));
                    Assert.Equal(new[] { "insaud01" }, engine.Engine.Finish().Select(u => u.Split(' ')[0]));
                }
                Assert.Equal(installer, File.ReadAllBytes(Path.Combine(InstallMachine.SessionFolder("insaud01"), "setup.exe")));
                Assert.False(File.Exists(record));
            }
        }

        [Fact]
        public void ARunningDownloadIsCancelled()
        {
            using (var machine = new InstallMachine())
            {
                AddLargePackage(machine, "insaud01", 40000);
                AddLargePackage(machine, "insvid01", 30000);

                using (var engine = new EngineDomain<InstallEngine>())
                {
                    engine.Engine.Scan();
                    engine.Engine.StartDownload("insaud01", "insvid01");
                    engine.Engine.Cancel();

                    Assert.Null(engine.Engine.Finish());
                    Assert.Equal(new[] { "idle", "insaud01=manuallyCancelled", "insvid01=manuallyCancelled" }, InstallMachine.Tasks());
                }
                // the first installer stopped after its first block, the other not begun
                Assert.Equal(new long[] { 0, 8192 }, new[] { "insaud01", "insvid01" }.Select(id => File.Exists(Part(id)) ? new FileInfo(Part(id)).Length : 0).OrderBy(n => n));
            }
        }
    }
}
