/*
 * Maps three BLE scan requests onto the shared BleAdsFsm instance: start fires the On
 * manual-switch trigger, stop fires Off, and reset calls HandleSwitchState. Each handler ignores
 * its payload and callback. A call that returns gives code 0 with "Succeed", and a call that
 * throws is logged and gives code 498 with "Failed".
 */
using Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.BleDeviceContract
{
    public class BleScanCommand
    {
        #region Public method

        /// <summary>
        /// Handle Start Scan Request
        /// </summary>
        public static Response StartScanHandle(string payload, Action<Response> progresscallback)
        {
            try
            {
                BleAdsFsm.Instance.Fire(ManualSwitchStateTriggers.On);
                // Success means only that Fire returned without throwing; the machine's state is
                // not read back to confirm it.
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while start scan ble, error: " + e.Message);
                return new Response { ErrorCode = 498, ErrorDesc = "Failed" };

            }
        }

        /// <summary>
        /// Handle Stop Scan Request
        /// </summary>
        public static Response StopScanHandle(string payload, Action<Response> progresscallback)
        {
            try
            {
                BleAdsFsm.Instance.Fire(ManualSwitchStateTriggers.Off);
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while start scan ble, error: " + e.Message);
                return new Response { ErrorCode = 498, ErrorDesc = "Failed" };
            }
        }


        /// <summary>
        /// Handle Reset Scan Request
        /// </summary>
        public static Response ResetScanHandle(string payload, Action<Response> progresscallback)
        {
            try
            {
                // Reset fires no trigger itself and reports success whenever HandleSwitchState
                // returns without throwing.
                BleAdsFsm.Instance.HandleSwitchState();
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while reset scan ble, error: " + e.Message);
                return new Response { ErrorCode = 498, ErrorDesc = "Failed" };
            }
        }
        #endregion
    }
}
