using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using ConfigScheduledTask;
using Microsoft.Win32.TaskScheduler;
using Program.Tests.CoreOffline;
using Telrevex.Util;
using Xunit;

namespace Program.Tests.Schedule
{
    /// <summary>
    /// 006's ConfigScheduledTask.Execute as 003's ConfigScheduleTaskSubscription calls it. The tasks are the ones the
    /// service registers for the add-in's schedule events (in the Task Scheduler stand-in); schtasks.exe, which the code
    /// starts from the PATH here, is a script of the test's that records its arguments.
    /// </summary>
    public sealed class ConfigScheduledTaskTests : IDisposable
    {
        const string ScheduleFolder = @"\Evritra\Vantage\Schedule";
        static readonly string[] Templates = { "TVSUUpdateTask.xml", "TVSUUpdateTask_Weekly.xml", "TVSUUpdateTask_Once.xml" };
        // the templates as shipped (beside Program.dll) and where the code reads them (beside the test run's shadow copy)
        static readonly string Shipped = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Tool_Schedule).Assembly.CodeBase).LocalPath), "ConfigScheduleTemplate");
        static readonly string ReadFrom = Path.Combine(Path.GetDirectoryName(typeof(Tool_Schedule).Assembly.Location), "ConfigScheduleTemplate");
        static readonly string Session = Path.Combine(Utilities.AddinDataFolder, "session");

        readonly string _bin = ProgramStart.NewFolder();
        readonly string _path = Environment.GetEnvironmentVariable("PATH");
        readonly TaskFolder _folder = TaskService.Instance.RootFolder.CreateFolder(ScheduleFolder);

        public ConfigScheduledTaskTests()
        {
            File.WriteAllText(Path.Combine(_bin, "schtasks.exe"), "#!/bin/sh\necho \"$@\" >> \"$(dirname \"$0\")/schtasks.log\"\n");
            Process.Start("chmod", "+x " + Path.Combine(_bin, "schtasks.exe")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", _bin + ":" + _path);
            Directory.CreateDirectory(ReadFrom);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            foreach (string name in Templates)
            {
                File.Copy(Path.Combine(Shipped, name), Path.Combine(ReadFrom, name), true);
                File.Delete(Path.Combine(Session, name));
            }
            foreach (string task in new[] { "ZenviDex_WeeklyTask", "ZenviDex_DeferTask" })
            {
                try { _folder.DeleteTask(task); } catch (FileNotFoundException) { }
            }
            Directory.Delete(_bin, true);
        }

        string[] Schtasks() => File.ReadAllLines(Path.Combine(_bin, "schtasks.log"));

        static XmlDocument Written(string name)
        {
            var document = new XmlDocument();
            document.Load(Path.Combine(Session, name));
            return document;
        }

        static string Text(XmlDocument document, string element) =>
            document.GetElementsByTagName(element, "http://schemas.microsoft.com/windows/2004/02/mit/task")[0].InnerText;

        [Fact]
        public void DisableAndEnableActOnTheWeeklyAndDeferTasks()
        {
            Task weekly = _folder.RegisterTaskDefinition("ZenviDex_WeeklyTask", TaskService.Instance.NewTask());
            Task defer = _folder.RegisterTaskDefinition("ZenviDex_DeferTask", TaskService.Instance.NewTask());

            ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "DISABLE" });
            Assert.False(weekly.Enabled);
            Assert.False(defer.Enabled);
            Assert.True(weekly.Definition.Settings.RunOnlyIfNetworkAvailable && defer.Definition.Settings.RunOnlyIfNetworkAvailable);

            ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "ENABLE" });
            Assert.True(weekly.Enabled && defer.Enabled);
            Assert.True(Tool_Schedule.IsExists("ZenviDex_WeeklyTask", ScheduleFolder));
            Assert.False(Tool_Schedule.IsExists("ZenviDex_WeeklyTask", @"\Evritra\Vantage\NoSchedule"));
        }

        [Fact]
        public void RunOnceIsEnabledAndDisabledThroughSchtasks()
        {
            ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "ENABLERUNONCE" });
            ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "DISABLERUNONCE" });

            Assert.Equal(new[] { @"/change /enable /tn Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask_Once",
                @"/change /disable /tn Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask_Once" }, Schtasks());
        }

        [Fact]
        public void CreateAndUpdateFillInTheSignedTemplates()
        {
            using (var signer = new TrustedSigner())
            {
                foreach (string name in Templates)
                    File.WriteAllText(Path.Combine(ReadFrom, name), signer.Sign(File.ReadAllText(Path.Combine(Shipped, name))));

                ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "CREATEWEEK", "2024-05-06T10:30:00", "Friday", "false" });
                XmlDocument weekly = Written("TVSUUpdateTask_Weekly.xml");
                Assert.Equal("2024-05-06T10:30:00", Text(weekly, "StartBoundary"));
                Assert.Equal("Friday", weekly.GetElementsByTagName("DaysOfWeek")[0].FirstChild.LocalName);
                Assert.Equal("false", Text(weekly, "Enabled"));
                Assert.Empty(weekly.GetElementsByTagName("Signature"));

                DateTime before = DateTime.Now;
                ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "CREATEONCE" });
                XmlDocument once = Written("TVSUUpdateTask_Once.xml");
                DateTime start = DateTime.Parse(Text(once, "StartBoundary"));
                Assert.InRange(start, before.AddMinutes(5).AddSeconds(-1), DateTime.Now.AddMinutes(5));
                Assert.Equal(start.AddHours(12), DateTime.Parse(Text(once, "EndBoundary")));

                ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "CREATE", "2024-05-06T10:30:00", "15", "add hklm\\SOFTWARE\\Demo /f" });
                ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "UPDATE", "2024-06-01T08:00:00", "20", "add hklm\\SOFTWARE\\Demo /f" });
                XmlDocument monthly = Written("TVSUUpdateTask.xml");
                Assert.Equal("2024-06-01T08:00:00", Text(monthly, "StartBoundary"));
                Assert.Equal("20", Text(monthly, "Day"));
                Assert.Equal("add hklm\\SOFTWARE\\Demo /f", Text(monthly, "Arguments"));

                string weeklyXml = Path.Combine(Session, "TVSUUpdateTask_Weekly.xml");
                Assert.Contains($"/Create /TN Evritra\\Vantage\\Schedule\\ZenviDex_WeeklyTask /XML {weeklyXml} /F", Schtasks());
            }
        }

        [Fact]
        public void AnUnsignedTemplateIsNotRegistered()
        {
            File.Copy(Path.Combine(Shipped, "TVSUUpdateTask_Weekly.xml"), Path.Combine(ReadFrom, "TVSUUpdateTask_Weekly.xml"), true);

            ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "CREATEWEEK", "2024-05-06T10:30:00", "Friday", "false" });

            Assert.False(File.Exists(Path.Combine(Session, "TVSUUpdateTask_Weekly.xml")));
        }
    }
}
