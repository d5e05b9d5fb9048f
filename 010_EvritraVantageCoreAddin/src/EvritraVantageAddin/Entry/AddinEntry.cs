/*
 * An add-in that the host discovers through MEF as an IAddin. Its constructor starts the
 * long-running subsystems once, and the host then forwards requests and system notifications to
 * it. Requests are logged on a background task and handed to RequestDispatcher for a synchronous
 * answer. Power and sleep notifications become triggers on the BleAdsFsm singleton, and logon or
 * unlock restarts OOBE time counting and raises a static event. OnExiting stops the WLAN monitor
 * that the constructor started.
 */
using System;
using System.ComponentModel.Composition;
using Evritra.Vantage.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.Vantage.CoreAddin.ContractHandlers.OOBEContract;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.Vantage.CoreAddin.ContractHandlers.AddinSettingContract.LocalSettings;
using Evritra.Vantage.CoreAddin.CustomEvents.IdleEvent;
using Evritra.Vantage.CoreAddin.Metrics;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline;
using Evritra.Vantage.CoreAddin.ContractHandlers.WlanInfoContract;
using AppEventArgs = System.EventArgs;
using Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent;
using Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM;
using Evritra.VantageService.Utilities;
using System.Threading.Tasks;
using Vanara.PInvoke;

namespace Evritra.Vantage.CoreAddin.Entry
{
    
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        /// <summary>
        /// Holds the BleDevicesManager singleton, which is fetched during construction.
        /// </summary>
        private readonly BleDevicesManager _bleDevicesManager;
        /// <summary>
        /// Runs each startup step in order on the constructing thread. Folder validation is the
        /// exception: it is queued with Task.Run and not awaited, so construction can finish before
        /// validation does, and any exception it throws is not seen here.
        /// </summary>
        public AddinEntry()
        {
            LocalSettingsDb.Setup();
            CustomEvents.CustomEvents.Instance.Start();
            LinkFileHelper.InitLinkFiles();
            Task.Run(WebAppValidator.ValidateAllFoldersForInstalledClients);
            _bleDevicesManager = BleDevicesManager.Instance;
            // Applies the current switch state to the state machine before the idle, WLAN and
            // power inputs start feeding it.
            BleAdsFsm.Instance.HandleSwitchState();
            IdleMonitor.Subscribe();
            WlanInfoMonitor.Start();
            MetricsAgent.LogUpdateComponents();
        }

        /// <summary>
        /// Static, so subscribers can attach without holding the add-in instance; it is raised only
        /// from OnSessionChange.
        /// </summary>
        public static event EventHandler SessionLogonUnlockEvent;
        public override string Name => "VantageCoreAddin";

        /// <summary>
        /// The trace line serializes the request to indented JSON on a thread-pool task, so logging
        /// does not delay dispatch. The returned Response comes straight from RequestDispatcher.
        /// </summary>
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            Task.Run(() =>
            {
                LogUtil.Logger.Trace("Handle contract:" + req.ToIntentedJson());
            });

            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            // When eventArgs is null, the log shows an empty trigger and execution goes on to the
            // base call.
            LogUtil.Logger.Info($"OnSessionChange: Trigger: {eventArgs?.Trigger}");
            base.OnSessionChange(eventArgs);

            // Only logon and unlock restart OOBE counting; every other trigger reaches just the
            // base handler.
            if (eventArgs != null && (eventArgs.Trigger == SessionChangeTrigger.SessionLogon || eventArgs.Trigger == SessionChangeTrigger.SessionUnlock))
            {
                OOBETimeCountAgent.StartCounting();
                SessionLogonUnlockEvent?.Invoke(this, AppEventArgs.Empty);
            }
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            LogUtil.Logger.Info("OnSchedulerEvent: Trigger: " + eventArgs?.TaskName);

            // A null or unrecognised task name matches no case, so only the log line runs. The
            // daily task repeats the component logging that the constructor also performs.
            switch (eventArgs?.TaskName)
            {
                case "VantageCoreAddinWeekScheduleTask":
                    UpdateScheduler.Trigger();
                    break;
                case "VantageCoreAddinDailyScheduleTask":
                    MetricsAgent.LogUpdateComponents();
                    break;
            }
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            LogUtil.Logger.Info("OnPowerEvent: Trigger: " + eventArgs?.Trigger);

            switch (eventArgs?.Trigger)
            {
                case PowerTrigger.ApmPowerStatusChange:
                    EventHelper.FireCustomEvent(new Event() { Name = "PowerStatusChangeEvent" });

                    // If the power status query fails, PowerStatusChangeEvent has already fired
                    // but the state machine is left unchanged. An AC status other than offline or
                    // online also fires no trigger.
                    if (Kernel32.GetSystemPowerStatus(out var status) == false)
                        break;

                    switch (status.ACLineStatus)
                    {
                        case Kernel32.AC_STATUS.AC_OFFLINE:
                            BleAdsFsm.Instance.Fire(PowerStateTriggers.Drain);
                            break;
                        case Kernel32.AC_STATUS.AC_ONLINE:
                            BleAdsFsm.Instance.Fire(PowerStateTriggers.Charge);
                            break;
                    }

                    break;
                // Automatic and user-driven resumes both map to the same Resume trigger.
                case PowerTrigger.ApmResumeAutomatic:
                case PowerTrigger.ApmResumeSuspend:
                    BleAdsFsm.Instance.Fire(SleepStateTriggers.Resume);
                    break;
                case PowerTrigger.ApmPowerStatusChangeLowPower:
                    BleAdsFsm.Instance.Fire(PowerStateTriggers.LowPower);
                    break;
                case PowerTrigger.ApmSuspend:
                    BleAdsFsm.Instance.Fire(SleepStateTriggers.Sleep);
                    break;
                // A critical resume only publishes a custom event carrying the serialized
                // arguments and leaves the state machine untouched.
                case PowerTrigger.ApmResumeCritical:
                    EventHelper.FireCustomEvent(new Event()
                    {
                        Name = "SystemResumeEvent",
                        EventArgs = eventArgs?.ToJson()
                    });
                    break;
            }
        }

        /// <summary>
        /// Only the WLAN monitor is stopped here; no other subsystem started in the constructor is
        /// shut down.
        /// </summary>
        public override void OnExiting()
        {
            WlanInfoMonitor.Stop();
        }

    }
}
