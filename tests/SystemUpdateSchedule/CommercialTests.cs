using System;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Vantage.SystemUpdateAddin.Entry;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Program.Tests.SystemUpdate;
using Program.Tests.Engine;
using Tvsu.Environment;
using Xunit;

namespace Program.Tests.SystemUpdateSchedule
{
    /// <summary>
    /// The System Update add-in on a machine with Commercial Vantage, whose group policy makes the schedule; and the power
    /// events its message window hears. The add-in starts once per application domain, so it starts in a domain of its own,
    /// on the machine the domain sets up.
    /// </summary>
    public class CommercialTests
    {
        const string Policy = @"Software\Policies\Evritra\Commercial Vantage";
        const string Dock = @"\\?\USB#VID_2109&PID_8887#SN0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";

        /// <summary>Commercial Vantage installed, its policy holding the values given, and the add-in started.</summary>
        public class Machine : MarshalByRefObject, IDisposable
        {
            MachineKey vantage, policy;
            AddinEntry addin;

            public void Start(string[] policyValues)
            {
                vantage = new MachineKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications\E046963F.EvritraSettingsforEnterprise_10.2401.29.0_x64__k1h2ywk1493x8");
                policy = new MachineKey(Policy, policyValues.Select(v => (v.Split('=')[0], (object)v.Split('=')[1])).ToArray());
                addin = SystemUpdateFixture.StartAddin();
            }

            public string Answer(string command) =>
                addin.HandleRequest(SystemUpdateFixture.Request(command), null).Payload;

            public string Registered(string task) => JsonConvert.SerializeObject(Schedule.Registered(task));

            public bool TaskEnabled(string task) => Schedule.Task(task).Enabled;

            /// <summary>An administrator changes the policy; the service tells the add-in of the key's change.</summary>
            public void ChangePolicy(string name, string value)
            {
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Policy, true).SetValue(name, value);
                addin.OnRegistryChange(new RegistryChangeEventArgs { KeyPath = @"HKEY_LOCAL_MACHINE\" + Policy, ValueName = name });
            }

            public void DeviceChange(DeviceNotificationTrigger trigger, string deviceName) =>
                addin.OnDeviceChange(new DeviceChangeEventArgs { Trigger = trigger, DeviceName = deviceName });

            /// <summary>The power event reaches the process's windows as the host broadcasts it; answers the system's state as the add-in then sees it.</summary>
            public string Power(PowerTrigger trigger, Func<EnvironmentManager, bool> seen)
            {
                VantageServiceHost.Host.BroadcastPower(trigger);
                for (int wait = 0; wait < 100 && !seen(EnvironmentManager.Instance); wait++)
                    Thread.Sleep(100);
                return "suspend " + EnvironmentManager.Instance.IsSystemSuspend + ", resume " + EnvironmentManager.Instance.IsSystemResume;
            }

            public void Dispose()
            {
                policy.Dispose();
                vantage.Dispose();
            }
        }

        static T OnMachine<T>(string[] policy, Func<Machine, T> run)
        {
            using (var domain = new EngineDomain<Machine>())
            {
                try
                {
                    domain.Engine.Start(policy);
                    return run(domain.Engine);
                }
                finally
                {
                    domain.Engine.Dispose();
                }
            }
        }

        [Fact]
        public void ThePolicysMonthlyScheduleIsTheAddinsAndAPolicyChangeIsReadAgain()
        {
            string[] policy = { "AutoUpdateEnabled=1", "AutoUpdateMonthlySchedule.month.january=1", "AutoUpdateMonthlySchedule.month.july=1",
                "AutoUpdateDailySchedule.days=15", "AutoUpdateScheduleTime=22:30:00" };

            var (schedule, before, after, enabled) = OnMachine(policy, machine =>
            {
                string answer = machine.Answer("Get-UpdateSchedule");
                string registered = machine.Registered(Schedule.Weekly);
                machine.ChangePolicy("AutoUpdateDailySchedule.days", "1;lastday");
                machine.ChangePolicy("AutoUpdateEnabled", "0");
                return (answer, registered, machine.Registered(Schedule.Weekly), machine.TaskEnabled(Schedule.Weekly));
            });

            var items = Schedule.Items(JObject.Parse(schedule));
            Assert.Equal(new[] { "Monthly", "january, july", "15", "22:30:00", "ON" },
                new[] { "Frequency", "MonthsOfYear", "DaysOfMonth", "UTCTimeToCheck", "SchedulerAbility" }.Select(n => items[n]));
            var trigger = JsonConvert.DeserializeObject<ScheduleTrigger>(before);
            Assert.Equal(new[] { 15 }, trigger.DaysOfMonth);
            Assert.Equal(MonthsOfYear.january | MonthsOfYear.july, trigger.MonthsOfYear);
            Assert.Equal(new TimeSpan(22, 30, 0), trigger.TriggerTime.TimeOfDay);
            Assert.Equal(new[] { 1, -1 }, JsonConvert.DeserializeObject<ScheduleTrigger>(after).DaysOfMonth);
            Assert.False(enabled);
        }

        [Fact]
        public void ASupportedDockArrivingStartsTheDocksAutoUpdate()
        {
            string repository = Path.Combine(ProgramStart.NewFolder(), "wmi.json");
            File.WriteAllText(repository, "{ \"root\\\\cimv2\": { \"Win32_USBHub\": [], \"Win32_USBControllerDevice\": [] }, \"root\\\\Evritra\": " +
                "{ \"DockDevice\": [ { \"DockId\": \"SN0001\", \"FWVersion\": \"1.2.3\" } ], \"DockInfo\": [ { \"DockId\": \"SN0001\", \"FWVersion\": \"1.2.3\" } ], \"DockManager\": [] } }");
            Func<string, JToken> records = name => JObject.Parse(File.ReadAllText(repository))["root\\Evritra"][name];
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
            try
            {
                var (other, dock) = OnMachine(new string[0], machine =>
                {
                    machine.DeviceChange(DeviceNotificationTrigger.Arrival, @"\\?\USB#VID_046D&PID_C52B#5&1234#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");
                    JToken afterOther = records("DockDevice").DeepClone();
                    machine.DeviceChange(DeviceNotificationTrigger.Arrival, Dock);
                    return (afterOther, records("DockDevice"));
                });

                Assert.Single(other); // no dock: nothing done
                // the dock's update reads the dock (WinRT's USB devices: none here) and drops the record of a dock it cannot read
                Assert.Empty(dock);
                Assert.Single(records("DockInfo"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            }
        }

        [Fact]
        public void TheMessageWindowPassesSuspendAndResumeToTheAddin()
        {
            var (suspended, resumed) = OnMachine(new string[0], machine =>
                (machine.Power(PowerTrigger.ApmSuspend, e => e.IsSystemSuspend), machine.Power(PowerTrigger.ApmResumeSuspend, e => e.IsSystemResume)));

            Assert.Equal("suspend True, resume False", suspended);
            Assert.Equal("suspend False, resume True", resumed);
        }
    }
}
