/*
 * Reacts to dock changes by refreshing the dock's WMI information and, for the auto-update
 * trigger, by searching for, downloading and installing dock updates through the system update
 * agent. RunAutoUpdateAsync works in two phases. First, the WMI refresh runs under one static lock
 * with its own running flag; then a second static flag lets only one dock update run at a time
 * across all instances. Both phases end by cancelling keep-alive through the agent.
 * GetDockDeviceInfo supplies the dock details that initialize DockDevice and that decide whether
 * an update search runs.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsu.WMI.Dock;

namespace Evritra.Vantage.SystemUpdateAddin.Dock
{
    public class DockAutoUpdate
    {
        private ISystemUpdateAgentWrapper _SystemUpdateAgentWrapper;
        private IADPolicyAgentWrapper _ADPolicyAgentWrapper;
        private ITvsuLogger _Logger;

        /// <summary>
        /// Static, so the single-update guard holds across every DockAutoUpdate instance; it is
        /// read and written here only under isDockUpdateRunningLock.
        /// </summary>
        public static bool isDockUpdateRunning = false;
        public static readonly object isDockUpdateRunningLock = new object();

        /// <summary>
        /// Set while the WMI refresh phase runs and cleared on every exit from that phase,
        /// including the exception path.
        /// </summary>
        public static bool isDockWMIRunning = false;
        public static readonly object isDockWMILock = new object();

        private const string PAYLOAD_GET_AVAILABLE_UPDATES_LANGUAGE = "{\"language\":\"en\"}";

        public DockAutoUpdate(IADPolicyAgentWrapper aDPolicyAgentWrapper, ITvsuLogger logger, ISystemUpdateAgentWrapper systemUpdateAgentWrapper)
        {
            _ADPolicyAgentWrapper = aDPolicyAgentWrapper;
            _Logger = logger;
            _SystemUpdateAgentWrapper = systemUpdateAgentWrapper;
        }

        public async Task RunAutoUpdateAsync(DeviceChangeTrigger trigger = DeviceChangeTrigger.AutoUpdateTrigger)
        {
            string dockIdResult = string.Empty;
            Evritra.Vantage.SystemUpdateAddin.PayloadTypes.DockInfoResponse dockInfoResponse = null;
            try
            {
                object isDockWMIRunningLock = isDockWMILock;
                lock (isDockWMIRunningLock)
                {
                    _Logger.Info(string.Format("Update Dock WMI Info trigger: {0}", trigger.ToString()));
                    isDockWMIRunning = true;
                    AddinEnvironment.RequestKeepAlive();
                    // Dock details are fetched before the WMI refresh and kept for the
                    // availability check in the update phase.
                    dockInfoResponse = GetDockDeviceInfo();
                    DockWMIManager.Instance.UpdateDockWMIInfo(ref dockIdResult);
                    // An empty dock id ends the run right after the WMI refresh.
                    if (string.IsNullOrEmpty(dockIdResult))
                    {
                        isDockWMIRunning = false;
                        return;
                    }

                    // The update continues only when the turn-off policy is explicitly false. When
                    // the policy is unset or true, the dock's WMI entries are reset and the run
                    // ends.
                    if (CheckTurnOnDockAutoUpdateIsNotConfigured() || CheckTurnOnDockAutoUpdateIsEnabled())
                    {
                        _Logger.Info("The Turn off Dock Auto Update Policy is enabled.");
                        DockWMIManager.Instance.ResetDockDeviceWMIInfoByDockId(dockIdResult);
                        DockWMIManager.Instance.ResetDockInfoWMIInfoByDockId(dockIdResult);
                        isDockWMIRunning = false;
                        return;
                    }

                    isDockWMIRunning = false;
                }

                // Other triggers only refresh WMI information and never start an update.
                if (trigger != DeviceChangeTrigger.AutoUpdateTrigger)
                {
                    return;
                }

                if (!Tools.IsNetworkAvailable())
                {
                    _Logger.Warning("Unable to connect to server. No network connection available.");
                    return;
                }

                if (_SystemUpdateAgentWrapper.Get_IsInstancesRunning())
                {
                    _Logger.Info("SystemUpdate instance is running!");
                    return;
                }

                // The check and the set happen under one lock, so two concurrent calls cannot both
                // start an update; the second one returns at once.
                lock (isDockUpdateRunningLock)
                {
                    if (isDockUpdateRunning)
                    {
                        return;
                    }
                    isDockUpdateRunning = true;
                }
            }
            catch (Exception e)
            {
                _Logger.Warning("Dock auto update WMI failed with the message " + e.Message);
                isDockWMIRunning = false;
                return;
            }
            finally
            {
                // Runs on every exit from the first phase, including the early returns above.
                _SystemUpdateAgentWrapper.CancelKeepAlive();
            }

            try
            {
                MetricEventFactory.Constants.Trigger updateTrigger = MetricEventFactory.Constants.Trigger.DockUpdate;
                MetricEventFactory.LaunchMode = updateTrigger.ToString();
                await _SystemUpdateAgentWrapper.CheckUpdateTasklist();
                // A search starts only when the update task list is idle and the dock response had
                // both a machine type and a firmware version. The update targets the dock id found
                // in the first phase.
                if (UpateTaskListDataBase.Instance.GetUpdateTaskStage() ==
                    UpdateTaskStage.idle.ToString() && DockAutoUpdate.IsDockAvailable(dockInfoResponse))
                {
                    await _SystemUpdateAgentWrapper.SearchAndDownloadInstallUpdates(Telrevex.Util.Enum.ExecuteType.Auto, dockIdResult);
                }

            }
            catch (Exception e)
            {
                _Logger.Warning("Dock auto update failed with the message " + e.Message);
            }
            finally
            {
                // Reached only after the guard flag was set, so clearing it here frees the next
                // run; the instance-running flag is also reset.
                lock (isDockUpdateRunningLock)
                {
                    isDockUpdateRunning = false;
                }
                _Logger.Info("Dock auto update finished.");
                _SystemUpdateAgentWrapper.Set_IsInstancesRunning(false);
                _SystemUpdateAgentWrapper.CancelKeepAlive();
            }
        }

        public PayloadTypes.DockInfoResponse GetDockDeviceInfo()
        {
            // Starts as a new object, so a failure inside GetDockInfo still returns a non-null
            // response.
            PayloadTypes.DockInfoResponse dockInfoResponse = new PayloadTypes.DockInfoResponse();
            try
            {
                dockInfoResponse = _SystemUpdateAgentWrapper.GetDockInfo("");
                if (!IsDockAvailable(dockInfoResponse))
                {
                    _Logger.Info("dockInfoResponse is empty.");
                    return dockInfoResponse;
                }
                // The first identifier is the USB serial number when present, otherwise the MAC
                // address.
                DockDevice.Initialize(!string.IsNullOrEmpty(USBDevInfo.Instance.SerialNumber) ?
                                    USBDevInfo.Instance.SerialNumber :
                                    USBDevInfo.Instance.MACAddress,
                                    USBDevInfo.Instance.DockIdentifier,
                                    dockInfoResponse.FirmwareVersion,
                                    USBDevInfo.Instance.MACAddress,
                                    dockInfoResponse.MachineType,
                                    USBDevInfo.Instance.SerialNumber);
                _Logger.Info("DockDevice initialization finished.");
            }
            catch (Exception e)
            {
                _Logger.Warning("Failed to get dock info with the message: " + e.Message);
            }

            return dockInfoResponse;
        }
        private static bool IsDockAvailable(Evritra.Vantage.SystemUpdateAddin.PayloadTypes.DockInfoResponse dockInfoResponse)
        {

            // Needs a non-null response. A dock counts as available only when both machine type
            // and firmware version are non-empty.
            return !string.IsNullOrEmpty(dockInfoResponse.MachineType) &&
                !string.IsNullOrEmpty(dockInfoResponse.FirmwareVersion);
        }
        private bool CheckTurnOnDockAutoUpdateIsNotConfigured()
        {
            // A null policy value means the policy is not configured.
            return _ADPolicyAgentWrapper.IsTurnOffDockAutoUpdate == null;
        }
        private bool CheckTurnOnDockAutoUpdateIsEnabled()
        {
            if (_ADPolicyAgentWrapper.IsTurnOffDockAutoUpdate != null)
            {
                return (bool)_ADPolicyAgentWrapper.IsTurnOffDockAutoUpdate;
            }
            else
            {
                return false;
            }
        }
    }
}
