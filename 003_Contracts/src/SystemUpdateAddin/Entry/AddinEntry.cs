/*
 * Entry point exported to the host through MEF as an IAddin. Each construction sets the security
 * protocol, but registry and supported-list setup runs once per process, guarded by a static flag.
 * Requests go to RequestDispatcher and non-null responses are logged. Scheduler, registry,
 * session, custom and device events are forwarded to the RequestResponder singleton, with registry
 * and device events ignored when the machine is controlled by LDM.
 */
using Evritra.Vantage.SystemUpdateAddin.GeneralService;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using System;
using System.ComponentModel.Composition;
using Tvsu.Environment;
using Telrevex.Util;

namespace Evritra.Vantage.SystemUpdateAddin.Entry
{
    [Export(typeof(Evritra.Vantage.Addin.IAddin))]
    public class AddinEntry : AddinBase
    {
        private static bool initialized = false;
        public AddinEntry()
        {

            SecurityProtocolUtil.SetSecurityProtocol();
            try
            {
                if (!initialized)
                {
                    GeneralService.ContractAgent.InitialRegistry();
                    RequestDispatcher.InitSupportedList();
                    // Set only after both setup calls succeed, so a failed initialization is
                    // attempted again on the next construction.
                    initialized = true;
                    LogUtil.Logger.Info("Initialized on Addin launching.");
                }
                else
                {
                    LogUtil.Logger.Info("The Addin has been initialized once on this launching.");
                }

            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Initialization failed.");
            }
        }
        public override string Name
        {
            get
            {
                // Fixed add-in name returned for the Name property.
                return "ZenviDex";
            }
        }

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            Response response = RequestDispatcher.HandleRequest(req, progressCallback);
            if (response != null)
            {
                // A null response from the dispatcher is returned without logging.
                LogUtil.Logger.Info(response.ToIntentedJson());
            }
            return response;
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            RequestResponder.GetInstance().OnScheduleEvent(eventArgs);
        }

        public override void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            if (EnvironmentManager.Instance.IsControlledByLDM())
            {
                return;
            }
            RequestResponder.GetInstance().OnRegistryChangeEvent(eventArgs);
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            // Only logon reaches the responder; other session changes are ignored.
            if (eventArgs.Trigger == SessionChangeTrigger.SessionLogon)
            {
                RequestResponder.GetInstance().OnUserLoginEvent();
            }
        }

        public override void OnCustomEvents(Evritra.VantageService.Utilities.EventHub.EventArgs.Event e)
        {
            LogUtil.Logger.Info(string.Format("LaunchSystemUpdateAddinEvent: OnCustomEvents\nName: {0}\nArgs: {1}", e.Name, e.EventArgs));
            // The event name match ignores case.
            if (string.Compare(e.Name, "LaunchSystemUpdateAddinEvent", true) == 0)
            {
                RequestResponder.GetInstance().OnLaunchSystemUpdateAddinEvent();
            }
        }

        public override void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
            LogUtil.Logger.Info(string.Format("--- OnDeviceChange Trigger: {0}\n", eventArgs));
            if (EnvironmentManager.Instance.IsControlledByLDM())
            {
                return;
            }

            // Dock connection handling runs only when IsVantageLEInstalled returns true.
            if (EnvironmentUtilities.IsVantageLEInstalled())
            {
                RequestResponder.GetInstance().OnDeviceChangeEventForDockConnection(eventArgs);
            }
        }
    }
}
