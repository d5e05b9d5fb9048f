/*
 * Starts, stops and lists GATT connections to Bluetooth LE devices, keeping one GattServiceManager
 * per device address in a shared static dictionary. Each handler uppercases the address payload,
 * so differently cased forms of one address map to the same entry. The connect, disconnect and
 * listing work all takes the same lock, so these operations never interleave. Each handler catches
 * exceptions, logs the message and returns error 498 with the text "Failed".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.BleDeviceContract
{
    public class BleDeviceMonitorCommand
    {
 
        /// <summary>
        /// Keyed by uppercased address. An entry survives a failed connect with IsConnected false
        /// and is removed only by the stop handler.
        /// </summary>
        private static readonly ConcurrentDictionary<string, GattServiceManager> GattServiceManagers =
            new ConcurrentDictionary<string, GattServiceManager>();


        private static readonly object Locker = new object();
        public static Response StartMonitorHandle(string payload, Action<Response> progressCallback)
        {
            try
            {
                // A null payload stays null here and makes ConnectGattService throw, which becomes
                // error 498.
                ConnectGattService(payload?.ToUpperInvariant());
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed"
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while start {payload} GATT monitor, error: {e.Message}");
                return new Response 
                { 
                    ErrorCode = 498,
                    ErrorDesc = "Failed"
                };
            }
        }

        public static Response StopMonitorHandle(string payload, Action<Response> progressCallback)
        {
            try
            {
                DisConnectGattService(payload?.ToUpperInvariant());
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed"
                };

            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while stop {payload} GATT monitor, error: {e.Message}");
                return new Response
                {
                    ErrorCode = 498,
                    ErrorDesc = "Failed"
                };
            }
        }

        /// <summary>
        /// Returns a JSON list of the addresses whose managers report IsConnected. Managers left
        /// behind by a failed connect are skipped.
        /// </summary>
        public static Response GetMonitorHandle(string payload, Action<Response> progressCallback)
        {
            try
            {
                List<string> _TempbtAddress = new List<string>();
                lock (Locker)
                {
                    foreach (var gattServiceManager in GattServiceManagers)
                    {
                        if (gattServiceManager.Value.IsConnected)
                        {
                            _TempbtAddress.Add(gattServiceManager.Key);
                        }

                    }
                }
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = _TempbtAddress.ToJson()
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while Get Ble Devices, error: {e.Message}");
                return new Response
                {
                    ErrorCode = 498,
                    ErrorDesc = "Failed"
                };
            }
        }



        private static void ConnectGattService(string btAddress)
        {
            lock (Locker)
            {
                if(btAddress == null) throw new Exception("Payload is null!");
                // A new manager is created and stored before connecting, so repeated start
                // requests for the same address reuse it.
                if (!GattServiceManagers.TryGetValue(btAddress, out var gattServiceManager))
                {
                    gattServiceManager = new GattServiceManager(btAddress);
                    GattServiceManagers[btAddress] = gattServiceManager;
                }
                // A manager that is already connected is left as it is, so a repeated start for a
                // connected device does nothing.
                if (!gattServiceManager.IsConnected)
                {
                    gattServiceManager.ConnectGattService();
                }


            }
        }

        private static void DisConnectGattService(string btAddress)
        {
            lock (Locker)
            {
                if(btAddress == null) throw new Exception("Payload is null!");
                if (GattServiceManagers.TryGetValue(btAddress, out var gattServiceManager))
                {
                    // Only a connected manager is disposed; an idle one is simply dropped.
                    if (gattServiceManager.IsConnected)
                    {
                        gattServiceManager.DisposeGattServer();
                        
                    }

                }
                // The entry is removed whether or not the address was known and whether or not the
                // dispose succeeded, so the next start builds a fresh manager.
                GattServiceManagers.TryRemove(btAddress, out gattServiceManager);
            }
        }
    }
}
