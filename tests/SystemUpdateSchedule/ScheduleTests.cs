using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Program.Tests.SystemUpdate;
using Tvsu.Engine;
using Xunit;

namespace Program.Tests.SystemUpdateSchedule
{
    /// <summary>
    /// The schedule of the System Update add-in on a consumer machine (no Commercial Vantage): the schedule commands, the
    /// scheduled tasks the add-in keeps in the service's event hub, their runs and the events that make the schedule again.
    /// </summary>
    [Collection("SystemUpdate")]
    public class ScheduleTests
    {
        const string ConsumerPolicy = @"Software\Policies\Evritra\E046963F.EvritraCompanion_k1h2ywk1493x8";
        const string ActiveHours = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";

        readonly SystemUpdateFixture _su;

        public ScheduleTests(SystemUpdateFixture su) => _su = su;

        JObject SetWeekly(string day, string time, string ability = "ON") =>
            _su.Answer("Set-UpdateSchedule", "{\"scheduleList\":[{\"name\":\"Frequency\",\"value\":\"Weekly\"},{\"name\":\"DayOfWeek\",\"value\":\"" + day +
                "\"},{\"name\":\"UTCTimeToCheck\",\"value\":\"" + time + "\"},{\"name\":\"SchedulerAbility\",\"value\":\"" + ability + "\"}]}");

        [Fact]
        public void AWeeklyScheduleIsReadBackKeptAndRegistered()
        {
            Assert.Equal("Success", (string)SetWeekly("Wednesday", "10:30:00")["status"]);

            Dictionary<string, string> schedule = Schedule.Items(_su.Answer("Get-UpdateSchedule"));
            Assert.Equal(new[] { "Weekly", "Wednesday", "10:30:00", "ON", "OnAndInactive" },
                new[] { "Frequency", "DayOfWeek", "UTCTimeToCheck", "SchedulerAbility", "DriversAndOtherAutoUpdates" }.Select(n => schedule[n]));
            Assert.Equal(schedule, Schedule.Kept());
            ScheduleTrigger trigger = Schedule.Registered(Schedule.Weekly);
            Assert.Equal(ScheduleTypes.weekly, trigger.Type);
            Assert.Equal(DaysOfWeek.Wednesday, trigger.DaysOfWeek);
            Assert.Equal(new TimeSpan(10, 30, 0), trigger.TriggerTime.TimeOfDay);
            DateTime next = Schedule.Task(Schedule.Weekly).NextRunTime;
            Assert.Equal(DayOfWeek.Wednesday, next.DayOfWeek);
            Assert.Equal(new TimeSpan(10, 30, 0), next.TimeOfDay);
        }

        [Fact]
        public void AMonthlyScheduleV2IsReadBackWithThePackageTypeSwitches()
        {
            JObject set = _su.Answer("Set-UpdateScheduleV2", "{\"scheduleList\":[{\"name\":\"Frequency\",\"value\":\"Monthly\"}," +
                "{\"name\":\"MonthsOfYear\",\"value\":\"january, july\"},{\"name\":\"DaysOfMonth\",\"value\":\"1, 15\"},{\"name\":\"UTCTimeToCheck\",\"value\":\"21:15:00\"}," +
                "{\"name\":\"DriversAndOtherAutoUpdates\",\"value\":\"ON\"},{\"name\":\"BIOSAndFirmwareAutoUpdates\",\"value\":\"ON\"}]}");
            Assert.Equal("Success", (string)set["status"]);

            Dictionary<string, string> schedule = Schedule.Items(_su.Answer("Get-UpdateScheduleV2"));
            Assert.Equal(new[] { "Monthly", "january, july", "1, 15", "21:15:00", "ON", "ON" },
                new[] { "Frequency", "MonthsOfYear", "DaysOfMonth", "UTCTimeToCheck", "DriversAndOtherAutoUpdates", "BIOSAndFirmwareAutoUpdates" }.Select(n => schedule[n]));
            Assert.Equal(schedule, Schedule.Kept());
            ScheduleTrigger trigger = Schedule.Registered(Schedule.Weekly);
            Assert.Equal(ScheduleTypes.monthly, trigger.Type);
            Assert.Equal(new[] { 1, 15 }, trigger.DaysOfMonth);
            Assert.Equal(MonthsOfYear.january | MonthsOfYear.july, trigger.MonthsOfYear);
            DateTime next = Schedule.Task(Schedule.Weekly).NextRunTime;
            Assert.Contains(next.Month, new[] { 1, 7 });
            Assert.Contains(next.Day, new[] { 1, 15 });
            Assert.Equal(new TimeSpan(21, 15, 0), next.TimeOfDay);
        }

        [Fact]
        public void AnInvalidDayAndTimeLeaveTheScheduleAsItWas()
        {
            SetWeekly("Monday", "09:00:00");
            string kept = File.ReadAllText(Schedule.Xml);

            JObject answer = SetWeekly("Funday", "25:61:00");

            Assert.Equal(string.Empty, (string)answer["status"]); // neither Success nor Failure: the trigger's time did not parse
            Assert.Equal(kept, File.ReadAllText(Schedule.Xml));
            Assert.Equal(DaysOfWeek.Monday, Schedule.Registered(Schedule.Weekly).DaysOfWeek);
            Assert.Equal(new TimeSpan(9, 0, 0), Schedule.Registered(Schedule.Weekly).TriggerTime.TimeOfDay);
        }

        [Fact]
        public void TheOnceTaskIsRegisteredOnceAndRunsAsTheFirstScheduledRun()
        {
            using (RegistryKey scheduler = Registry.LocalMachine.CreateSubKey(Schedule.SchedulerKey))
                scheduler.DeleteValue("OnceTaskCreated", false);

            _su.Answer("Get-UpdateSchedule");

            ScheduleTrigger once = Schedule.Registered(Schedule.Once);
            Assert.Equal(ScheduleTypes.daily, once.Type);
            Assert.InRange(once.TriggerTime, DateTime.Now.AddMinutes(4), DateTime.Now.AddMinutes(5));
            Assert.NotNull(Schedule.Task(Schedule.Once));
            using (RegistryKey scheduler = Registry.LocalMachine.OpenSubKey(Schedule.SchedulerKey))
                Assert.Equal("True", scheduler.GetValue("OnceTaskCreated"));
            _su.Answer("Get-UpdateSchedule");
            Assert.Equal(JsonConvert.SerializeObject(once), JsonConvert.SerializeObject(Schedule.Registered(Schedule.Once)));

            using (MachineKey.Vantage())
            using (PolicyRepository())
                Schedule.Run(_su.Addin, Schedule.Once);

            Assert.Null(Schedule.Registered(Schedule.Once));
            Assert.Null(Schedule.Task(Schedule.Once));
            Assert.True(UpateTaskListDataBase.Instance.IsFirstTimeScheduler());
        }

        [Fact]
        public void ANewScheduleRunsOutsideTheActiveHours()
        {
            using (new MachineKey(ActiveHours, ("ActiveHoursStart", 8), ("ActiveHoursEnd", 20)))
            {
                // a machine the add-in made no schedule on yet
                EventHelper.UnRegisterScheduleEvent(Schedule.Weekly);
                File.Delete(Schedule.Xml);

                Dictionary<string, string> schedule = Schedule.Items(_su.Answer("Get-UpdateSchedule"));

                Assert.InRange(TimeSpan.Parse(schedule["UTCTimeToCheck"]).Hours, 20, 23);
                Assert.Equal(TimeSpan.Parse(schedule["UTCTimeToCheck"]), Schedule.Registered(Schedule.Weekly).TriggerTime.TimeOfDay);
                Assert.Equal(DateTime.Now.AddDays(DateTime.Now.DayOfWeek >= DayOfWeek.Friday ? 8 - (int)DateTime.Now.DayOfWeek : 1).DayOfWeek.ToString(), schedule["DayOfWeek"]);
                string record = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Evritra", "Vantage", "AddinData", "ZenviDex", "session", "SessionRecord.xml"));
                Assert.Contains("Start:8;End:20", record);
            }
        }

        [Fact]
        public void TheWeeklyRunChecksForUpdatesWhenVantageIsInstalled()
        {
            SetWeekly("Thursday", "11:00:00");
            DateTime start = Schedule.Now();
            using (MachineKey.Vantage())
            using (PolicyRepository())
                Schedule.Run(_su.Addin, Schedule.Weekly);

            Assert.True(DateTime.Parse(Schedule.LastScheduleRunning()) >= start);
            Assert.True(DateTime.Parse(UpateTaskListDataBase.Instance.GetCreateTimeString()) >= start); // the run's task list
            Assert.Equal("ScheduleTrigger", UpateTaskListDataBase.Instance.GetLaunchMode());
            Assert.False(UpateTaskListDataBase.Instance.IsFirstTimeScheduler());
            Assert.NotNull(UpateTaskListDataBase.Instance.GetCheckForUpdatesResult()?.Status); // the engine's answer
            Assert.Equal("idle", UpateTaskListDataBase.Instance.GetUpdateTaskStage());
        }

        [Fact]
        public void WithoutVantageTheScheduledRunEndsBeforeItStarts()
        {
            string last = Schedule.LastScheduleRunning();

            Schedule.Run(_su.Addin, Schedule.Weekly);

            Assert.Equal(last, Schedule.LastScheduleRunning());
        }

        [Fact]
        public void AScheduleSwitchedOffDisablesTheTaskAndItsRunChecksNothing()
        {
            SetWeekly("Thursday", "11:00:00");
            Assert.Equal("Success", (string)SetWeekly("Thursday", "11:00:00", "OFF")["status"]);
            Assert.False(Schedule.Task(Schedule.Weekly).Enabled);
            Assert.Equal("OFF", Schedule.Items(_su.Answer("Get-UpdateSchedule"))["SchedulerAbility"]);
            string created = UpateTaskListDataBase.Instance.GetCreateTimeString();
            try
            {
                DateTime start = Schedule.Now();
                using (MachineKey.Vantage())
                    Schedule.Run(_su.Addin, Schedule.Weekly);

                Assert.True(DateTime.Parse(Schedule.LastScheduleRunning()) >= start);
                Assert.Equal(created, UpateTaskListDataBase.Instance.GetCreateTimeString());
            }
            finally
            {
                // switched on again as the package-type view does it: both switches on
                _su.Answer("Set-UpdateScheduleV2", "{\"scheduleList\":[{\"name\":\"DriversAndOtherAutoUpdates\",\"value\":\"ON\"},{\"name\":\"BIOSAndFirmwareAutoUpdates\",\"value\":\"ON\"}]}");
            }
            Assert.True(Schedule.Task(Schedule.Weekly).Enabled);
            Assert.Equal("ON", Schedule.Items(_su.Answer("Get-UpdateSchedule"))["SchedulerAbility"]);
        }

        [Fact]
        public void WhileTheDeferTaskWaitsTheWeeklyRunDoesNotStartAndTheDeferTaskRunsInstead()
        {
            SetWeekly("Thursday", "11:00:00");
            Evritra.Vantage.SystemUpdateAddin.ConfigScheduleTaskSubscription.Execute(new[] { "CREATEDEFER", DateTime.Now.AddHours(4).ToString("s") });
            Assert.Equal(ScheduleTypes.daily, Schedule.Registered(Schedule.Defer).Type);
            DateTime start;
            using (MachineKey.Vantage())
            using (PolicyRepository())
            {
                string last = Schedule.LastScheduleRunning();
                Schedule.Run(_su.Addin, Schedule.Weekly);
                Assert.Equal(last, Schedule.LastScheduleRunning());

                start = Schedule.Now();
                Schedule.Run(_su.Addin, Schedule.Defer);
            }

            Assert.Null(Schedule.Registered(Schedule.Defer));
            Assert.Null(Schedule.Task(Schedule.Defer));
            Assert.True(DateTime.Parse(Schedule.LastScheduleRunning()) >= start);
        }

        [Fact]
        public void AtLogonAWeeklyRunMissedSinceTheLastRecordedRunRuns()
        {
            SetWeekly("Thursday", "11:00:00");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + Schedule.AddinKey, "LastScheduleRunning", DateTime.Now.AddDays(-8).ToString("s"));
            // the weekly task ran while the add-in did not
            Schedule.Task(Schedule.Weekly).Run();

            using (MachineKey.Vantage())
            using (PolicyRepository())
            using (var unload = new System.Threading.ManualResetEventSlim())
            {
                EventHandler exit = (sender, e) => unload.Set();
                Evritra.VantageService.Utilities.Addin.AddinEnvironment.ExitRequested += exit;
                _su.Addin.OnSessionChange(new SessionChangeEventArgs { Trigger = SessionChangeTrigger.SessionLogon });
                Assert.True(unload.Wait(TimeSpan.FromSeconds(90)));
                Evritra.VantageService.Utilities.Addin.AddinEnvironment.ExitRequested -= exit;
            }

            Assert.True(DateTime.Parse(Schedule.LastScheduleRunning()) > DateTime.Now.AddMinutes(-2));
        }

        [Fact]
        public void LaunchSystemUpdateAddinEventMakesTheScheduleAgain()
        {
            SetWeekly("Tuesday", "14:45:00");
            EventHelper.UnRegisterScheduleEvent(Schedule.Weekly);
            Assert.Null(Schedule.Task(Schedule.Weekly));

            _su.Addin.OnCustomEvents(new Event { Name = "LaunchSystemUpdateAddinEvent", EventArgs = "{}" });

            ScheduleTrigger trigger = Schedule.Registered(Schedule.Weekly);
            Assert.Equal(DaysOfWeek.Tuesday, trigger.DaysOfWeek);
            Assert.Equal(new TimeSpan(14, 45, 0), trigger.TriggerTime.TimeOfDay);
            Assert.NotNull(Schedule.Task(Schedule.Weekly));
        }

        /// <summary>
        /// The consumer policy's repository (an administrator's setting the engine reads at each run) is an empty folder of
        /// the test's: a scheduled run checks it and asks no server.
        /// </summary>
        static MachineKey PolicyRepository() =>
            new MachineKey(ConsumerPolicy, ("F5D7BFC9-1AA2-43F2-8D63-2131C65C991D", ProgramStart.NewFolder()));
    }
}
