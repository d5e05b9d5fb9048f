/*
 * Wraps a firmware WMI interface in root\wmi. StartEcMonitor and StopEcMonitor call methods on the
 * data class, GetStatus reads a status value, and StartEvent and StopEvent run a single static
 * watcher for the event class. Every method call goes through WmiQuery, which invokes the method
 * on each instance the class query returns and reports the last integer result. The event source
 * calls StartEcMonitor before StartEvent and StopEcMonitor before StopEvent.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.CoreAddin.CustomEvents.SuperResolutionStatusChangedEvent
{
    /// <summary>
    /// Operation for WMI interface Evritra_NB_SuperResolution
    /// </summary>
    public class EcManager
    {
        private const string WmiNamespace = @"root\wmi";
        private const string WmiClass = "EVRITRA_SR_DATA";
        private const string WmiEvent = "EVRITRA_SR_EVENT";
        private const string WmiGetDataValue = "GetDataValue";
        private const string WmiStartEcMonitor = "StartECMonitor";
        private const string WmiStopEcMonitor = "StopECMonitor";

        /// <summary>
        /// Created by the first StartEvent call and kept afterwards, so StopEvent can stop it and a
        /// later StartEvent restarts the same watcher.
        /// </summary>
        private static ManagementEventWatcher _eventWatcher;

        /// <summary>
        /// Enable EC interruption
        /// </summary>
        /// <returns>true for start monitor successfully. Otherwise failed.</returns>
        public static bool StartEcMonitor()
        {
            var (_, result) = WmiQuery(new Dictionary<string, int> { { "datatype", 2 }, { "value", 0 } },
                WmiStartEcMonitor, refer: WmiStartEcMonitor);
            // Only 1 counts as success; -255 remains when no instance returned a result.
            if (result == 1) return true;

            Logger.Warn($"SR:{WmiStartEcMonitor} result {result} represents failure");
            return false;
        }

        /// <summary>
        /// Receive EC interruption
        /// </summary>
        /// <param name="eventHandler">Handler after receive EC interruption successfully</param>
        public static void StartEvent(EventArrivedEventHandler eventHandler)
        {
            try
            {
                if (_eventWatcher == null)
                {
                    var scope = new ManagementScope(@"\\localhost\root\WMI", null);
                    scope.Connect();
                    var query = new EventQuery($"Select * From {WmiEvent}");
                    _eventWatcher = new ManagementEventWatcher(scope, query);
                    // The handler is attached only when the watcher is created; handlers passed in
                    // later calls are ignored.
                    _eventWatcher.EventArrived += eventHandler;
                }

                // Start runs on every call; connection and start errors are only logged.
                _eventWatcher.Start();
            }
            catch (Exception e)
            {
                Logger.Error($"SR:{nameof(StartEvent)} Exception " + e.Message);
            }
        }

        /// <summary>
        /// Disable EC interruption
        /// </summary>
        /// <returns>true for stop monitor successfully. Otherwise failed.</returns>
        public static bool StopEcMonitor()
        {
            var (_, result) = WmiQuery(new Dictionary<string, int> { { "datatype", 3 }, { "value", 0 } },
                WmiStopEcMonitor, refer: WmiStopEcMonitor);
            // Same rule as StartEcMonitor: only 1 counts as success.
            if (result == 1) return true;

            Logger.Warn($"SR:{WmiStopEcMonitor} result {result} represents failure");
            return false;
        }

        /// <summary>
        /// stop receiving event
        /// </summary>
        public static void StopEvent()
        {
            try
            {
                _eventWatcher?.Stop();
            }
            catch (Exception e)
            {
                Logger.Error($"SR:{nameof(StopEvent)} Exception " + e.Message);
            }
        }

        /// <summary>
        /// Get firmware status
        /// </summary>
        /// <returns>The progress status: 0 for BIOS is not ready, 1 for BIOS&EC is both ready</returns>
        public static int GetStatus()
        {
            // Reads the Data output parameter instead of ret; the value is returned even when the
            // query failed, so a caller may get -255.
            var (_, result) = WmiQuery(new Dictionary<string, int> { { "datatype", 4 } }, WmiGetDataValue, "Data", nameof(GetStatus));

            Logger.Info($"SR:{nameof(GetStatus)} result: BIOS&EC is {(result == 1 ? string.Empty : "NOT ")}ready");

            return result;
        }

        /// <summary>
        /// Call wmi interface
        /// </summary>
        /// <param name="keyValuePairs">Params in interface</param>
        /// <param name="method">Method to call, must be specified</param>
        /// <param name="outParam">Out value parameter</param>
        /// <param name="refer">To mark the log</param>
        private static Tuple<bool, int> WmiQuery(Dictionary<string, int> keyValuePairs, string method, string outParam = "ret", string refer = "")
        {
            // -255 marks that no result has been read yet; -500 and -501 are returned for a
            // missing method name or output name.
            bool success = false;
            int result = -255;
            if (string.IsNullOrEmpty(method))
            {
                return Tuple.Create(false, -500);
            }
            if (string.IsNullOrEmpty(outParam))
            {
                return Tuple.Create(false, -501);
            }

            try
            {
                using (var searcher = new ManagementObjectSearcher(WmiNamespace, $"SELECT * FROM {WmiClass}"))
                {
                    // Every returned instance is called, and each non-null output overwrites
                    // result, so outputs 1 then 0 give 0.
                    foreach (ManagementObject it in searcher.Get())
                    {
                        var parameters = it.GetMethodParameters(method);
                        // With null keyValuePairs, the method runs with its default input
                        // parameters.
                        if (keyValuePairs != null)
                        {
                            foreach (var keyValuePair in keyValuePairs)
                            {
                                parameters[keyValuePair.Key] = keyValuePair.Value;
                            }
                        }

                        var outParams = it.InvokeMethod(method, parameters, null);
                        if (outParams is null) continue;

                        Logger.Info($"SR:{nameof(WmiQuery)} {refer} result {outParams[outParam]}");
                        // A null output value converts to 0.
                        result = Convert.ToInt32(outParams[outParam]);
                    }
                }

                // Set even when the class query returned no instances, which leaves result at
                // -255; callers here use only the result.
                success = true;
            }
            catch (ManagementException me)
            {
                // The logged result is the last value read before the failure.
                Logger.Error($"SR:{nameof(WmiQuery)} {refer} result {result} management error {me.Message}");
            }
            catch (Exception e)
            {
                Logger.Error($"SR:{nameof(WmiQuery)} {refer} result {result} exception：{e.Message}");
            }

            return Tuple.Create(success, result);
        }
    }
}
