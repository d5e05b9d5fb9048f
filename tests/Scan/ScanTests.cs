using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Program.Tests.Engine;
using Telrevex.Util;
using Tvsu.Beans;
using Tvsu.Logic;
using Xunit;

namespace Program.Tests.Scan
{
    /// <summary>SuSdk's scan of a local repository folder (RepositoryLocation), as the add-in starts it.</summary>
    public class ScanTests : IDisposable
    {
        readonly ScanMachine machine = new ScanMachine();
        const string Applies = ScanMachine.Applies, DoesNotApply = ScanMachine.DoesNotApply;

        public void Dispose()
        {
            machine.Dispose();
        }

        static Dictionary<string, string> History()
        {
            var rows = new Dictionary<string, string>();
            using (var connection = new SQLiteConnection("Data Source=" + ScanMachine.HistoryDb))
            {
                connection.Open();
                using (var reader = new SQLiteCommand("select id, status, additionalinfo from updatehistory where id like 'scn%'", connection).ExecuteReader())
                    while (reader.Read())
                        rows[reader.GetString(0)] = reader.GetString(1) + " " + reader.GetString(2);
            }
            return rows;
        }

        [Fact]
        public void AScanGivesTheApplicableUpdatesAndRecordsTheOthers()
        {
            // scnaud01 applies by the PnP id of the machine's audio device
            machine.Repository.Add("scnaud01", ScanMachine.OnAudioDevice, new Dictionary<string, string> { { "notes.txt", "audio notes" } });
            machine.Repository.Add("scnvid01", DoesNotApply);
            machine.Repository.Add("scnbio01", Applies, new Dictionary<string, string> { { "bios.txt", "bios notes" } }, new string('0', 64));

            using (var engine = new EngineDomain<ScanEngine>())
            {
                Assert.Equal(new[] { "scnaud01" }, engine.Engine.Scan());
                Assert.Equal(new[] { "scnvid01" }, engine.Engine.ByStatus(UpdateStatus.NEW));
            }

            Assert.Contains("\"Id\":\"scnvid01\"", File.ReadAllText(ScanMachine.UpdatesJson));
            var history = History();
            Assert.Equal("Applicable ", history["scnaud01"]);
            Assert.Equal("NotApplicable ", history["scnvid01"]);
            Assert.Equal("NotApplicable ExternalFileNotExist", history["scnbio01"]);
        }

        [Fact]
        public void AScanCleansTheSessionOfPackagesThatNoLongerApply()
        {
            machine.Repository.Add("scnaud01", Applies);
            machine.Repository.Add("scnvid01", DoesNotApply);
            string session = Path.Combine(Utilities.AddinDataFolder, "session", "Repository");
            foreach (string installer in new[] { "scnaud01/scnaud01.cmd", "scnvid01/scnvid01.cmd", "scnold01/scnold01.cmd" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(session, installer)));
                File.WriteAllText(Path.Combine(session, installer), "downloaded before");
            }

            using (var engine = new EngineDomain<ScanEngine>())
            {
                Assert.Equal(new[] { "scnaud01" }, engine.Engine.Scan());
            }

            Assert.True(File.Exists(Path.Combine(session, "scnaud01", "scnaud01.cmd")));
            Assert.False(File.Exists(Path.Combine(session, "scnvid01", "scnvid01.cmd")));
            Assert.False(Directory.Exists(Path.Combine(session, "scnold01")));
        }

        [Fact]
        public void TheUserDeclinesRestoresAndDefersUpdates()
        {
            machine.Repository.Add("scnaud01", Applies);
            machine.Repository.Add("scnvid01", Applies);

            using (var engine = new EngineDomain<ScanEngine>())
            {
                Assert.Equal(new[] { "scnaud01", "scnvid01" }, engine.Engine.Scan());
                engine.Engine.Decline("scnvid01");
                Assert.Equal(new[] { "scnaud01" }, engine.Engine.ByStatus(UpdateStatus.PICK_LIST));
                Assert.Equal(new[] { "scnvid01" }, engine.Engine.ByStatus(UpdateStatus.DECLINED));
                engine.Engine.RestoreDeclined("scnvid01");
                Assert.Equal(new[] { "scnaud01", "scnvid01" }, engine.Engine.ByStatus(UpdateStatus.PICK_LIST));
                Assert.Empty(engine.Engine.ByStatus(UpdateStatus.DECLINED));

                // deferred, then gone from the repository: no longer supported, and deleted
                engine.Engine.ReloadAsDeferred("scnvid01");
                Assert.Equal(new[] { "scnvid01" }, engine.Engine.ByStatus(UpdateStatus.DEFERRED));
                machine.Repository.Remove("scnvid01");
                Assert.Equal(new[] { "scnaud01" }, engine.Engine.Scan());
                Assert.Equal(new[] { "scnvid01" }, engine.Engine.ByStatus(UpdateStatus.NOT_SUPPORTED));
                engine.Engine.DeleteExpiredAndNotSupported();
                Assert.Empty(engine.Engine.ByStatus(UpdateStatus.NOT_SUPPORTED));
            }
        }

        [Fact]
        public void ARunningScanReportsItsProgressAndIsCancelled()
        {
            machine.Repository.Add("scnaud01", Applies);
            machine.Repository.Add("scnvid01", Applies);

            using (var engine = new EngineDomain<ScanEngine>())
            {
                engine.Engine.StartScan();
                Assert.True(engine.Engine.IsTaskRunning());
                Assert.Equal("DescriptorLoaderProcess 50 21", engine.Engine.Progress());
                engine.Engine.Cancel();
                Assert.Equal("UserCancelException", engine.Engine.Release());
            }
        }

        [Fact]
        public void AnEmptyRepositoryFolderGivesNoUpdatesAndUpToDate()
        {
            using (var engine = new EngineDomain<ScanEngine>())
            {
                Assert.Empty(engine.Engine.Scan());
                Assert.Equal(ProgressThread.ResultStatus.UP_TO_DATE, engine.Engine.Search());
            }
        }
    }

    /// <summary>A scan of several repositories (RepositoryLocation1, 2, ...).</summary>
    public class RepositoryLocationsTests
    {
        [Fact]
        public void ARepositoryThatCannotBeReadIsPassedOver()
        {
            using (var machine = new ScanMachine("<add key=\"RepositoryLocation1\" value=\"{0}\"/><add key=\"RepositoryLocation2\" value=\"/nonexistent/repository\"/>"))
            using (var engine = new EngineDomain<ScanEngine>())
            {
                machine.Repository.Add("scnaud01", ScanMachine.Applies);

                Assert.Equal(new[] { "scnaud01" }, engine.Engine.Scan());
            }
        }
    }
}
