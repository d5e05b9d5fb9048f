using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Evritra.Vantage.SystemUpdateAddin.Entry;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telrevex.Util;
using Xunit;

namespace Program.Tests.SystemUpdateSchedule
{
    /// <summary>
    /// What the tests read of the add-in's schedule: its answers, UpdateSchedule.xml, the subscriptions in the service's event
    /// hub and the tasks the service keeps for them; and what the service does with a scheduled task.
    /// </summary>
    static class Schedule
    {
        public const string Weekly = "ZenviDex_WeeklyTask";
        public const string Once = "ZenviDex_TVSUUpdateTask_Once";
        public const string Defer = "ZenviDex_DeferTask";
        public const string AddinKey = @"SOFTWARE\WOW6432Node\Evritra\SystemUpdateAddin";
        public const string SchedulerKey = @"SOFTWARE\Evritra\SystemUpdateAddin\scheduler";
        public static readonly string Xml = Path.Combine(Utilities.AddinDataFolder, "session", "UpdateSchedule.xml");

        /// <summary>The schedule's items (name: value) of an answer.</summary>
        public static Dictionary<string, string> Items(JObject answer) =>
            answer["scheduleList"].ToDictionary(i => (string)i["name"], i => (string)i["value"]);

        /// <summary>The schedule's items kept in UpdateSchedule.xml.</summary>
        public static Dictionary<string, string> Kept() =>
            XDocument.Load(Xml).Descendants("Item").ToDictionary(i => (string)i.Attribute("name"), i => (string)i.Attribute("value"));

        /// <summary>The trigger of the add-in's subscription to a scheduled task in the event hub, null when there is none.</summary>
        public static ScheduleTrigger Registered(string taskName) =>
            EventHelper.GetEventSubscription().Where(s => s.Name == KnownEvents.ScheduleEvent.ToString())
                .SelectMany(s => JsonConvert.DeserializeObject<ScheduleSubArgs>(s.SubscriptionArgsJson).Schedules)
                .Where(s => s.TaskName == taskName).Select(s => s.Triggers.Single()).SingleOrDefault();

        /// <summary>The service's task for a subscription (the example host keeps one for each).</summary>
        public static Microsoft.Win32.TaskScheduler.Task Task(string taskName) =>
            Microsoft.Win32.TaskScheduler.TaskService.Instance.GetTask(VantageServiceHost.Host.ScheduleFolder + @"\" + taskName);

        /// <summary>Now, to the second, as the add-in records times.</summary>
        public static DateTime Now() => DateTime.Parse(DateTime.Now.ToString("s"));

        /// <summary>When the add-in's last scheduled run started, as it records it.</summary>
        public static string LastScheduleRunning()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AddinKey))
                return key?.GetValue("LastScheduleRunning") as string;
        }

        /// <summary>
        /// A scheduled task runs, as the example host's `schedule` line does it (the task scheduler runs the task, the service
        /// raises its event), and the add-in's run ends: it asks the service to unload it.
        /// </summary>
        public static void Run(AddinEntry addin, string taskName)
        {
            using (var unload = new ManualResetEventSlim())
            {
                EventHandler exit = (sender, e) => unload.Set();
                AddinEnvironment.ExitRequested += exit;
                try
                {
                    Task(taskName)?.Run();
                    addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = taskName });
                    Assert.True(unload.Wait(TimeSpan.FromSeconds(90)), taskName + " did not end");
                }
                finally
                {
                    AddinEnvironment.ExitRequested -= exit;
                }
            }
        }
    }

    /// <summary>
    /// A key of HKLM the test creates, with its values, while it lasts: then the topmost key it created goes again, or the
    /// values it set when the key was there.
    /// </summary>
    sealed class MachineKey : IDisposable
    {
        readonly string key, created;
        readonly string[] values;

        public MachineKey(string key, params (string Name, object Value)[] values)
        {
            this.key = key;
            string[] parts = key.Split('\\');
            created = Enumerable.Range(2, parts.Length - 1).Select(n => string.Join("\\", parts.Take(n)))
                .FirstOrDefault(k => { using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(k)) return existing == null; });
            this.values = values.Select(v => v.Name).ToArray();
            using (RegistryKey opened = Registry.LocalMachine.CreateSubKey(key))
                foreach (var (name, value) in values)
                    opened.SetValue(name, value);
        }

        /// <summary>The Vantage app, an app package installed for all users.</summary>
        public static MachineKey Vantage() =>
            new MachineKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications\E046963F.EvritraCompanion_10.2401.29.0_x64__k1h2ywk1493x8");

        public void Dispose()
        {
            if (created != null)
                Registry.LocalMachine.DeleteSubKeyTree(created, false);
            else
                using (RegistryKey opened = Registry.LocalMachine.OpenSubKey(key, true))
                    foreach (string name in values)
                        opened?.DeleteValue(name, false);
        }
    }
}
