/*
 * Keeps one RegMonitor per normalized key path and view, and runs one background thread that waits
 * on all their notification events. The thread rotates through the events in groups of 63, because
 * WaitHandle.WaitAny accepts at most 64 handles and slot 0 holds StopEvent. GetInstance signals
 * StopEvent so that a new monitor's event is picked up on the next pass. Before each wait, the
 * thread re-arms monitors that are enabled but not armed, and a signalled event leads to that
 * monitor's FireRegistryChangeEvents. Monitors stay in both maps once created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.StringUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.RegEventContract.Service
{
    public static class RegMonitorManager
    {
        private static readonly ConcurrentDictionary<string, RegMonitor> RegistryMonitorMap;
        /// <summary>
        /// Maps each monitor's NotifyEvent back to its monitor for the lookup after WaitAny.
        /// </summary>
        private static readonly ConcurrentDictionary<WaitHandle, RegMonitor> RegistryMonitorEventMap = new ConcurrentDictionary<WaitHandle, RegMonitor>();
        private static readonly AutoResetEvent StopEvent = new AutoResetEvent(false);
        private static readonly Dictionary<string, string> RegistryKeyShortMaps;
        private static bool _exit = false;

        static RegMonitorManager()
        {
            RegistryMonitorMap = new ConcurrentDictionary<string, RegMonitor>();
            RegistryKeyShortMaps = new Dictionary<string, string>
            {
                { "HKCR", "HKEY_CLASSES_ROOT" },
                { "HKCU", "HKEY_CURRENT_USER" },
                { "HKLM", "HKEY_LOCAL_MACHINE" },
                { "HKUS", "HKEY_USERS" },
                { "HKEY_CLASSES_ROOT", "HKEY_CLASSES_ROOT" },
                { "HKEY_CURRENT_USER", "HKEY_CURRENT_USER" },
                { "HKEY_LOCAL_MACHINE", "HKEY_LOCAL_MACHINE" },
                { "HKEY_USERS", "HKEY_USERS" }
            };
            AddinEnvironment.RequestKeepAlive();
            var monitorThread = new Thread(MonitorThread) { Name = "RegistryBatchMonitor", IsBackground = true };
            monitorThread.Start();
        }

        public static RegMonitor GetInstance(string regPath, bool is32BitView)
        {
            var fullPath = GetFullPath(regPath);
            var itemKey = $"{fullPath}:{is32BitView}";

            // The per-key lock stops two callers from creating separate monitors for the same path
            // and view.
            lock (StringLocker.GetLockObject(itemKey))
            {
                if (!RegistryMonitorMap.ContainsKey(itemKey))
                {
                    // The map key carries the 32-bit flag while RegMonitor takes a 64-bit flag,
                    // hence the negation.
                    var monitor = new RegMonitor(fullPath, !is32BitView);
                    RegistryMonitorMap[itemKey] = monitor;
                    RegistryMonitorEventMap[monitor.NotifyEvent] = monitor;
                    StopEvent.Set();
                }

                return RegistryMonitorMap[itemKey];
            }
        }

        /// <summary>
        /// Only sets the flag; the thread leaves after its current wait, which lasts at most 10
        /// seconds.
        /// </summary>
        internal static void Stop()
        {
            _exit = true;
        }

        internal static string GetFullPath(string regPath)
        {
            // Example: hklm/Software//Foo becomes HKEY_LOCAL_MACHINE\SOFTWARE\FOO. Separators are
            // unified, empty segments are dropped and the whole path is uppercased.
            var items = regPath.ToUpperInvariant().Replace('|', '\\').Replace('/', '\\').Split('\\').Where(item => item != string.Empty).ToArray();

            if (!RegistryKeyShortMaps.TryGetValue(items[0], out string first))
            {
                throw new ArgumentOutOfRangeException(items[0] + " is not supported! Supported keys are " + string.Join(",", RegistryKeyShortMaps.Keys));
            }

            items[0] = first;

            return string.Join("\\", items);
        }

        private static void MonitorThread()
        {
            var waitHandles = new List<WaitHandle>();
            var batchIndex = 0;
            var busy = false;
            while (!_exit)
            {
                MonitorNotMonitoringKeys();

                waitHandles.Clear();
                waitHandles.Add(StopEvent);
                var monitorHandles = RegistryMonitorEventMap.Keys.ToList();
                // Rounds up: 0 to 63 handles give one batch, 64 give two, and 130 give three.
                var batchCount = Math.Max(1, (monitorHandles.Count + 62) / 63);
                batchIndex = (batchIndex + 1) % batchCount;
                waitHandles.AddRange(monitorHandles.Skip(batchIndex * 63).Take(63));

                // After a signal, the next wait does not block, so pending events are drained.
                // Otherwise each batch waits 10 / batchCount seconds, so an idle rotation over all
                // batches takes about 10 seconds.
                var signalledIndex = WaitHandle.WaitAny(waitHandles.ToArray(), busy ? TimeSpan.Zero : TimeSpan.FromSeconds(10.0 / batchCount));
                busy = signalledIndex != WaitHandle.WaitTimeout;

                // Index 0 is StopEvent, which only causes the handle list to be rebuilt.
                if (signalledIndex == WaitHandle.WaitTimeout || signalledIndex == 0)
                {
                    continue;
                }

                var signalledHandle = waitHandles[signalledIndex];
                if (RegistryMonitorEventMap.TryGetValue(signalledHandle, out RegMonitor monitor))
                {
                    monitor.FireRegistryChangeEvents();
                }
            }
        }

        private static void MonitorNotMonitoringKeys()
        {
            // Covers keys that did not exist yet or whose path needs refreshing. Once armed, the
            // monitor reports changes made while it was unarmed against its stored baselines.
            foreach (var monitor in RegistryMonitorEventMap.Values.Where(it => it.RegistryMonitor.MonitorEnabled && !it.RegistryMonitor.IsMonitoring))
            {
                try
                {
                    monitor.RegistryMonitor.RegisterMonitor();
                    if (monitor.RegistryMonitor.IsMonitoring)
                    {
                        monitor.FireRegistryChangeEvents();
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn($"Exception while monitor not monitoring keys. error massage: {e}");
                }
            }
        }
    }
}
