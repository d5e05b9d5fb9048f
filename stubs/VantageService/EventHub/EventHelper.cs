// Stand-in for the Vantage service SDK's event hub (Evritra.VantageService.Utilities.EventHub): keeps the
// add-ins' event subscriptions in this process and hands custom events and scheduled-task subscriptions to whoever
// hosts the add-ins (the service keeps a scheduled task of its own for each subscription).
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub
{
    public enum KnownEvents
    {
        ScheduleEvent,
        RegistryChange
    }

    public class EventSubscription
    {
        public string Name { get; set; }
        public string SubscriptionArgsJson { get; set; }
    }

    public static class EventHelper
    {
        private static readonly List<EventSubscription> Subscriptions = new List<EventSubscription>();

        /// <summary>Raised for each custom event an add-in fires; the host hands it to the add-ins.</summary>
        public static event Action<Event> CustomEventFired;

        /// <summary>Raised for each scheduled task an add-in subscribes to; the host keeps the task.</summary>
        public static event Action<ScheduleSubscription> ScheduleRegistered;

        /// <summary>Raised with the name of each scheduled task an add-in unsubscribes from; the host removes the task.</summary>
        public static event Action<string> ScheduleUnregistered;

        public static int RegisterEvent(ScheduleSubscription subscription)
        {
            UnRegisterScheduleEvent(subscription.TaskName);
            int result = Add(KnownEvents.ScheduleEvent, new ScheduleSubArgs { Schedules = new[] { subscription } });
            ScheduleRegistered?.Invoke(subscription);
            return result;
        }

        public static int UnRegisterEvent(ScheduleSubArgs args)
        {
            foreach (ScheduleSubscription schedule in args?.Schedules ?? new ScheduleSubscription[0])
                UnRegisterScheduleEvent(schedule.TaskName);
            return 0;
        }

        /// <summary>Nothing to remove: no network event is ever subscribed to here (RegisterEvent takes schedules only).</summary>
        public static int UnRegisterEvent(NetworkEventSubArgs args) => 0;

        public static int UnRegisterScheduleEvent(string taskName)
        {
            lock (Subscriptions)
                Subscriptions.RemoveAll(s => s.Name == KnownEvents.ScheduleEvent.ToString() &&
                    JsonConvert.DeserializeObject<ScheduleSubArgs>(s.SubscriptionArgsJson).Schedules.Any(t => t.TaskName == taskName));
            ScheduleUnregistered?.Invoke(taskName);
            return 0;
        }

        public static EventSubscription[] GetEventSubscription()
        {
            lock (Subscriptions)
                return Subscriptions.ToArray();
        }

        public static void FireCustomEvent(Event e) => CustomEventFired?.Invoke(e);

        private static int Add(KnownEvents name, object args)
        {
            lock (Subscriptions)
                Subscriptions.Add(new EventSubscription { Name = name.ToString(), SubscriptionArgsJson = JsonConvert.SerializeObject(args) });
            return 0;
        }
    }
}
