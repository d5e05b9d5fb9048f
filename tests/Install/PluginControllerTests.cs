using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Program.Tests.Engine;
using Tvsu.Beans;
using Tvsu.Logic;
using Xunit;

namespace Program.Tests.Install
{
    /// <summary>
    /// The System Update add-in's search and download-and-install through PluginController, each in a ProgressThread that
    /// reports its progress; the add-in keeps the updates found (PluginDataBase) and installs package ids from them in a
    /// DownloadAndInstallThread.
    /// </summary>
    public class PluginControllerTests
    {
        static readonly string Finished = ProgressThread.ThreadStatus.ProcessFinishedAlready.ToString();
        static readonly string Installed = "insaud01 " + UpdateStatus.INSTALL_SUCCESSFUL + ",insvid01 " + UpdateStatus.INSTALL_FAILED;
        /// <summary>The downloaded updates the confirmation callback is asked about.</summary>
        static readonly string Asked = "insaud01 " + UpdateStatus.PICK_LIST + ",insvid01 " + UpdateStatus.PICK_LIST;

        static InstallMachine Machine()
        {
            var machine = new InstallMachine();
            machine.Add("insaud01", 0);
            machine.Add("insvid01", 5);
            return machine;
        }

        [Fact]
        public void TheAddinSearchesThenDownloadsAndInstallsWithProgress()
        {
            using (var machine = Machine())
            using (var engine = new EngineDomain<InstallEngine>())
            {
                Assert.Equal(ProgressThread.ResultStatus.SUCCESS.ToString(), engine.Engine.Search());
                Assert.Equal(new[] { Finished, "True", null, Installed }, engine.Engine.DownloadAndInstall(null, "insaud01", "insvid01"));

                string[] reports = engine.Engine.Reports();
                Assert.Equal("Search SearchComplete 100", reports.Last(r => r.StartsWith("Search")));
                Assert.Contains(reports, r => r.StartsWith("Install"));
                Assert.Equal(new[] { "idle", "insaud01=installed", "insvid01=installfailed" }, InstallMachine.Tasks());
                Assert.True(File.Exists(machine.Mark("insaud01")));
            }
        }

        [Fact]
        public void TheDownloadedUpdatesAreInstalledOnceConfirmed()
        {
            using (var machine = Machine())
            using (var engine = new EngineDomain<InstallEngine>())
            {
                engine.Engine.Search();
                Assert.Equal(new[] { Finished, "True", Asked, Installed }, engine.Engine.DownloadAndInstall(true, "insaud01", "insvid01"));

                string[] reports = engine.Engine.Reports();
                Assert.Contains(reports, r => Regex.IsMatch(r, @"^Download DownloadComplete 100 (\d+)/\1$"));
                Assert.Contains(reports, r => r.StartsWith("Install"));
                Assert.True(File.Exists(machine.Mark("insaud01")));
            }
        }

        [Fact]
        public void NothingIsInstalledWhenTheConfirmationDeclines()
        {
            using (var machine = Machine())
            using (var engine = new EngineDomain<InstallEngine>())
            {
                engine.Engine.Search();

                Assert.Equal(new[] { Finished, "False", Asked }, engine.Engine.DownloadAndInstall(false, "insaud01", "insvid01").Take(3));
                Assert.False(File.Exists(machine.Mark("insaud01")));
            }
        }

        [Fact]
        public void AnIdTheLastSearchDidNotReturnIsNotInstalled()
        {
            using (var machine = Machine())
            using (var engine = new EngineDomain<InstallEngine>())
            {
                engine.Engine.Search();

                Assert.Equal(new[] { Finished, "False", null, "" }, engine.Engine.DownloadAndInstall(true, "nosuch01"));
                Assert.Equal(new[] { "insaud01", "insvid01" }, engine.Engine.ByStatus(UpdateStatus.PICK_LIST));
                Assert.False(File.Exists(machine.Mark("insaud01")));
            }
        }
    }
}
