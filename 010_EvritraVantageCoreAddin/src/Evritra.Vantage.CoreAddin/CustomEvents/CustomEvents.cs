/*
 * Singleton that starts and stops a fixed set of custom event sources together. Start returns at
 * once and starts each source in array order on a thread-pool task; Stop runs on the caller's
 * thread in the same order.
 */
using System;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;

namespace Evritra.Vantage.CoreAddin.CustomEvents
{
    public class CustomEvents
    {
        /// <summary>
        /// Start runs all sources inside one try, so an exception escaping one source's Start skips
        /// every source after it in this array.
        /// </summary>
        private readonly ICustomEventSource[] _customEventSources =
        {
            SuperResolutionStatusChangedEvent.SuperResolutionStatusChangedEventSource.Instance,
            Win32AppDeployEventSource.Instance,
            BtDevicesWatcher.Instance,
            AudioMonitorEvent.AudioMonitor.Instance
        };
        
        private CustomEvents()
        {
            
        }

        private static readonly Lazy<CustomEvents> InstanceLazy = new Lazy<CustomEvents>(() => new CustomEvents());

        public static CustomEvents Instance => InstanceLazy.Value;
        
        public void Start()
        {
            LogUtil.Logger.Info("CustomEvents Subscribe");
            // Errors raised on the task are logged, not passed back to the caller.
            Task.Run(() =>
            {
                try
                {
                    foreach (var customEventSource in _customEventSources)
                    {
                        customEventSource.Start();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("CustomEvents:Subscribe: " + ex.Message);
                }
            });
        }
        
        /// <summary>
        /// No try here: an exception from a source's Stop reaches the caller and skips the sources
        /// after it.
        /// </summary>
        public void Stop()
        {
            foreach (var customEventSource in _customEventSources)
            {
                customEventSource.Stop();
            }
        }
    }
}
