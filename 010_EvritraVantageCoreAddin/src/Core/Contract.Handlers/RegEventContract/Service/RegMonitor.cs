/*
 * Tracks the values under one registry key that callers subscribed to and turns a signalled
 * notification into change events. Subscribe stores each value's current data as a baseline and
 * counts references per value and in total. The first subscription enables the underlying
 * AsyncRegistryMonitor and signals NotifyEvent. When the event fires, the waiting thread calls
 * FireRegistryChangeEvents, which compares current data against the baselines, publishes an event
 * for each difference, updates the baselines and re-arms the monitor. All state changes happen
 * under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.RegEventContract.Service
{
    public class RegMonitor : IDisposable
    {
        /// <summary>
        /// Shared by all instances; every value read by every monitor goes through it.
        /// </summary>
        public static IRegistryQuery Registry { get; set; } = Device.Registry;
        public string RegPath { get; }
        public bool Is64BitView { get; }
        public AsyncRegistryMonitor RegistryMonitor { get; }
        public AutoResetEvent NotifyEvent { get; }
        public event EventHandler<string> RegistryChangeEvent;

        private int _referenceCount;
        private readonly Dictionary<string, string> _previousValues = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _referenceDictionary = new Dictionary<string, int>();
        private readonly object _locker = new object();

        public RegMonitor(string regPath, bool is64BitView)
        {
            RegPath = regPath;
            Is64BitView = is64BitView;
            NotifyEvent = new AutoResetEvent(false);
            // AsyncRegistryMonitor takes a 32-bit flag, hence the negation.
            RegistryMonitor = new AsyncRegistryMonitor(regPath, NotifyEvent, !is64BitView);
        }

        public int Subscribe(string valueName)
        {
            lock (_locker)
            {
                // Each subscribe refreshes the baseline, so a change made before this call is not
                // reported later.
                _previousValues[valueName] = Registry.QueryValue(RegPath, valueName, Is64BitView);

                if (!_referenceDictionary.ContainsKey(valueName))
                {
                    _referenceDictionary[valueName] = 0;
                }

                _referenceDictionary[valueName] += 1;

                // An empty value name stands for the key itself; it turns on subtree watching and
                // is reported on every notification.
                if (valueName == string.Empty)
                {
                    RegistryMonitor.WatchSubTree = true;
                }

                if (!RegistryMonitor.MonitorEnabled)
                {
                    RegistryMonitor.MonitorEnabled = true;
                    // Signalling wakes the waiting thread so the monitor gets armed without
                    // waiting for a timeout.
                    NotifyEvent.Set();
                }

                return ++_referenceCount;
            }
        }

        public int Unsubscribe(string valueName)
        {
            lock (_locker)
            {
                // The total drops on every call, whatever the name. At zero the monitor is
                // disabled, so RegisterMonitor stops re-arming it after the next signal.
                _referenceCount -= 1;

                if (_referenceDictionary.ContainsKey(valueName))
                {
                    _referenceDictionary[valueName] -= 1;

                    if (_referenceDictionary[valueName] <= 0)
                    {
                        _referenceDictionary.Remove(valueName);
                        _previousValues.Remove(valueName);
                    }
                }

                if (_referenceCount <= 0)
                {
                    _referenceCount = 0;
                    RegistryMonitor.MonitorEnabled = false;
                }

                return _referenceCount;
            }
        }

        public void Dispose()
        {
            RegistryMonitor?.Dispose();
            NotifyEvent?.Dispose();
        }

        internal void FireRegistryChangeEvents()
        {
            try
            {
                lock (_locker)
                {
                    // A snapshot is iterated because the loop writes new baselines into the
                    // dictionary, which would break a live enumeration.
                    foreach (var previous in _previousValues.ToArray())
                    {
                        var currentValue = Registry.QueryValue(RegPath, previous.Key, Is64BitView);

                        // Example: baseline "1" and current "2" publish OldValue "1" and NewValue
                        // "2" and store "2". Equal strings are skipped unless the name is empty.
                        if (currentValue != previous.Value || previous.Key == string.Empty)
                        {
                            var evt = new Event()
                            {
                                Name = KnownEvents.RegistryChange.ToString(),
                                EventArgs = new RegistryChangeEventArgs { Is32BitView = !Is64BitView, KeyPath = RegPath, ValueName = previous.Key, OldValue = previous.Value, NewValue = currentValue }.ToJson()
                            };

                            EventHelper.FireCustomEvent(evt);
                            _previousValues[previous.Key] = currentValue;

                            RegistryChangeEvent?.Invoke(this, RegPath);
                        }
                    }

                    // Re-arms the single-use notification for the next change.
                    RegistryMonitor.RegisterMonitor();
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }
        }
    }
}
