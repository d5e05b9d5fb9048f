/*
 * Publishes a SuperResolutionStatusChanged custom event each time the firmware WMI event arrives,
 * carrying the status re-read through EcManager.GetStatus. The singleton's Start enables the
 * monitor and then begins watching; Stop reverses both.
 */
using System;
using System.Management;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.CoreAddin.CustomEvents.SuperResolutionStatusChangedEvent
{
    public class SuperResolutionStatusChangedEventSource : ICustomEventSource
    {
        private SuperResolutionStatusChangedEventSource()
        {
        }

        public static SuperResolutionStatusChangedEventSource Instance => InstanceLazy.Value;

        public void Start()
        {
            // The result is ignored, so event watching starts even when enabling the monitor
            // fails.
            EcManager.StartEcMonitor();
            EcManager.StartEvent(EcEventHandler);
        }

        public void Stop()
        {
            EcManager.StopEcMonitor();
            EcManager.StopEvent();
        }

        private static readonly Lazy<SuperResolutionStatusChangedEventSource> InstanceLazy =
            new Lazy<SuperResolutionStatusChangedEventSource>(()=> new SuperResolutionStatusChangedEventSource());

        /// <summary>
        /// Runs on the WMI watcher's callback; the arrived event's contents are not used, only a
        /// fresh status query.
        /// </summary>
        private void EcEventHandler(object sender, EventArrivedEventArgs e)
        {
            Logger.Info("SuperResolutionStatusChanged");

            EventHelper.FireCustomEvent(new Event
            {
                Name = "SuperResolutionStatusChanged",
                EventArgs = new SuperResolutionStatusChangedEventArgs
                {
                    FirmwareStatus = EcManager.GetStatus()
                }.ToJson()
            });
        }
    }
}
