/*
 * Connects idle detection to the custom event hub. Subscribe registers the scheduled idle task and
 * hooks ProcessExitCommand's EnterIdle and ExitIdle handlers, each of which publishes an IdleEvent
 * carrying the matching trigger. UnSubscribe deletes the task and unhooks both handlers.
 */
using System;
using Evritra.Vantage.CoreAddin.CustomEvents.IdleEventContract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.Vantage.CoreAddin.CustomEvents.IdleEvent
{
    public static class IdleMonitor
    {
        private static readonly object Locker = new object();

        public static void Subscribe()
        {
            // The lock serialises task registration against deletion; handler wiring happens
            // outside it.
            lock (Locker)
            {
                SchedulerEventHelper.Instance.RegisterIdleScheduleTask("VantageCoreAddinIdleScheduleTask");
            }

            // Each Subscribe call adds the handlers again, so two calls without UnSubscribe
            // publish every idle change twice.
            ProcessExitCommand.EnterIdle += FireIdleEnterEvent;
            ProcessExitCommand.ExitIdle += FireIdleExitEvent;
        }

        public static void UnSubscribe()
        {
            lock (Locker)
            {
                SchedulerEventHelper.Instance.DeleteTask("VantageCoreAddinIdleScheduleTask");
            }

            ProcessExitCommand.EnterIdle -= FireIdleEnterEvent;
            ProcessExitCommand.ExitIdle -= FireIdleExitEvent;
        }

        private static void FireIdleEnterEvent(object sender, EventArgs e)
        {
            EventHelper.FireCustomEvent(new Event
            {
                Name = "IdleEvent",
                EventArgs = new IdleEventArgs { Triggers = IdleTrigger.EnterIdle }.ToJson()
            });
        }

        private static void FireIdleExitEvent(object sender, EventArgs e)
        {
            EventHelper.FireCustomEvent(new Event
            {
                Name = "IdleEvent",
                EventArgs = new IdleEventArgs { Triggers = IdleTrigger.ExitIdle }.ToJson()
            });
        }
    }
}
