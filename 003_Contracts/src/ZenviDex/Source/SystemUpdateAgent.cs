/*
 * Serves system update contract requests: dock information, the capability list, proxy and UNC
 * credential acknowledgements, app launching, the metrics preference and editing of update
 * history. The constructor runs first: it starts a message pump wired to the suspend and resume
 * handlers, builds the defer, schedule, schedule XML, active hours and AD policy helpers into
 * readonly fields, and then runs the migration search-and-install check. Dock queries read the
 * USBDevInfo singleton, and the metrics preference is written into EnvironmentManager.Instance.
 * Both history editors change records through UpdateHistoryRecorder and then answer with a fresh
 * GetUpdateRecord snapshot, so callers always receive the whole history after their edit.
 */
using Common.telrevex_util;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts;
using Evritra.Modern.Contracts.SystemOptimization;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Vantage.SystemUpdateAddin.Defer;
using Evritra.Vantage.SystemUpdateAddin.PayloadTypes;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.VantageService.Utilities.Impersonate;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Tvsu;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.DataTypes;
using Telrevex.Util;
using UpdateHistory = Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateHistory;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Returns the trigger stored in _triggerType without changing it, so callers can tell how
        /// the current run was started.
        /// </summary>
        public SystemUpdateAgent.TriggerType GetTriggerType()
        {
            return _triggerType;
        }

        /* Left out of the build: ManagedAddins/ZenviDex/SystemUpdateAgent.cs holds the Result, MetricsSwitch and TriggerType the add-in uses.
        #region Enums        

        public enum Result
        {
            Success,
            Failure
        }

        public enum MetricsSwitch
        {
            YES,
            NO
        }

        public enum TriggerType
        {
            Internal,
            ExternalLaunch,
            ExternalAutoUpdateBySchedule,
            ExternalUserTriggerByCommandLine,
            ExternalAutoUpdateByInitiatorBIOS,
            ExternalAutoDownloadUpdateByAC,
            ExternalBlackScreenScanThreeTimes,
            CountdownWarningCancelled,
            RestartOperationCancelled,
            ExternalMove,
        }

        #endregion // Enums
        */

        #region Win32

        private const int MB_DEFAULT_DESKTOP_ONLY = 131072;
        /// <summary>
        /// Win32 MessageBox style flags and button return codes; style flags are combined with
        /// bitwise OR, for example MB_YESNO | MB_ICONWARNING = 52, and IDYES (6) or IDOK (1) is
        /// compared against the box's return value.
        /// </summary>
        private const int MB_OK = 0;
        private const int MB_OKCANCEL = 1;
        private const int MB_ICONWARNING = 48;
        private const int MB_YESNO = 4;
        private const int IDYES = 6;
        private const int IDOK = 1;

        /// <summary>
        /// Wininet check that returns true when the machine reports some internet connection; the
        /// out parameter receives connection flags. The search path attribute restricts loading the
        /// DLL to the System32 directory.
        /// </summary>
        [DllImport("wininet.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool InternetGetConnectedState(out int connectionDescription, int reservedValue);

        #endregion // Win32;

        #region fields

        /// <summary>
        /// Trigger kind reported by GetTriggerType.
        /// </summary>
        private SystemUpdateAgent.TriggerType _triggerType;
        private SystemUpdateAgent.getAvailableUpdatesDelegate _getavailableupdatesdelegate;
        private SystemUpdateAgent.downloadAndinstallDelegate _downloadandinstalldelegate;
        /// <summary>
        /// These helpers are readonly and assigned only in the constructor, so a constructor
        /// failure leaves no partially built agent for callers to use.
        /// </summary>
        private readonly DeferUpdatesAgent _DeferUpdatesAgent;
        private readonly ScheduleUpdateBaseAgent _ScheduleUpdateAgent;
        private readonly IScheduleUpdateXMLReader _ScheduleUpdateXMLReader;
        private readonly IScheduleUpdateActiveHours _ScheduleUpdateActiveHours;
        private readonly IADPolicyAgentWrapper _ADPolicyAgentWrapper;

        #endregion // fields

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemUpdateAgent"/> class.
        /// </summary>
        /// <exception cref="Exception">Exception while creating an System Update Agent. Message: {e.Message}</exception>
        public SystemUpdateAgent()
        {
            // The helpers are created in a fixed order, and the migration check runs last so it
            // can rely on every helper already being assigned.
            try
            {

                // Subscribes the agent to system suspend and resume notifications before anything
                // else, so power events that arrive during the rest of construction are still
                // handled.
                messagePumpManager.StartMessagePump(
                    HandleSuspendEvent,
                    HandleResumeEvent
                );
                _DeferUpdatesAgent = CreateDeferAgent();
                _ScheduleUpdateAgent = CreateScheduleAgent();
                _ScheduleUpdateXMLReader = CreateScheduleXMLReader();
                _ScheduleUpdateActiveHours = CreateScheduleUpdateActiveHours();
                _ADPolicyAgentWrapper = CreateADPolicyAgentWrapper();

                CheckAndRunSearchAndInstall_FromPluginMigration();
            }
            catch (Exception e)
            {
                // Any failure is rethrown as a plain Exception that carries only the original
                // message text, not the original exception object.
                throw new Exception("Exception while creating an System Update Agent. Message: " + e.Message);
            }
        }

        #endregion // constructors

        #region fields

        /// <summary>
        /// Package family names; LaunchUwp appends "!App" to a family name to form the application
        /// user model ID it activates.
        /// </summary>
        private const string UAP_FAMILYNAME = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string UAP_FAMILYNAME_BETA = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";
        private const string UAP_VANTAGE_LE_FAMILYNAME = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        private const string CURRENT_UAP_NAME = "Evritra Vantage";
        private const string CURRENT_LE_UAP_NAME = "Evritra Commercial Vantage";
        public const string CURRENT_BAIYING_APP_NAME = "联想百应";
        private const string OLD_UAP_NAME = "Evritra Companion";
        /// <summary>
        /// The preload tags and the CLIENTID values share the same strings, so a preload tag can be
        /// compared directly with a client ID.
        /// </summary>
        private const string PRELOAD_TAG_BAIYING = "Baiying";
        private const string PRELOAD_TAG_CONSUMER = "Consumer";
        private const string PRELOAD_TAG_COMMERCIAL = "Commercial";
        public const string CURRENT_LDM_APP_NAME = "Evritra Device Orchestration";
        public const string CURRENT_BAIYING_NAME = "Baiying";
        public const string CLIENTID_BAIYING = "Baiying";
        public const string CLIENTID_CONSUMER = "Consumer";
        public const string CLIENTID_COMMERCIAL = "Commercial";
        public const string CLIENTID_LDM = "Evritra Device Manager";

        #endregion


        #region Docks

        /// <summary>
        /// Example: payload {"DownloadFile":true} starts a background download of the supported
        /// docks JSON, without waiting for it, and then queries the dock. An empty payload skips
        /// parsing altogether. Payload text that is not valid JSON makes DeserializeObject throw
        /// out of this method.
        /// </summary>
        public DockInfoResponse GetDockInfo(string payload = "")
        {
            if (!string.IsNullOrEmpty(payload))
            {
                dynamic payloadJson = JsonConvert.DeserializeObject(payload);
                bool downloadFileValue = false;
                try
                {
                    // If DownloadFile is missing or is not a boolean, the dynamic cast throws. The
                    // exception is logged and the flag stays false.
                    downloadFileValue = (bool)payloadJson.DownloadFile;
                }
                catch (Exception downdFileException)
                {
                    logger.Warning("The Downloadfile parameter got an exception: " + downdFileException.Message);
                }
                if (downloadFileValue)
                {
                    Task.Run(() => { USBDevInfo.DownloadSupportedDocsJsonFile(); });
                }
            }
            logger.Info("Starting get dock info");
           
            DockInfoResponse dockInfo = new DockInfoResponse();
            // Refresh re-reads the attached USB devices. The response fields stay at their
            // defaults when no dock is found or when the found dock has an incomplete identity.
            bool foundDock = USBDevInfo.Instance.Refresh();
            logger.Info("Dock found : " + foundDock.ToString());
            if (foundDock)
            {
                if (!DockFoundIsValid())
                {
                    return dockInfo;
                }
                dockInfo.ProductName = USBDevInfo.Instance.ProductName;
                dockInfo.MachineType = USBDevInfo.Instance.MachineType;
                dockInfo.FirmwareVersion = USBDevInfo.Instance.FWVersion;
            }

            return dockInfo;
        }

        /// <summary>
        /// A dock counts only when product name, machine type and firmware version are all
        /// non-empty; one empty value makes GetDockInfo return an empty response.
        /// </summary>
        private bool DockFoundIsValid()
        {
            return
                   (!string.IsNullOrEmpty(USBDevInfo.Instance.ProductName) &&
                   !string.IsNullOrEmpty(USBDevInfo.Instance.MachineType) &&
                   !string.IsNullOrEmpty(USBDevInfo.Instance.FWVersion));
        }

        #endregion

        #region Check update history

        /// <summary>
        /// Read-only static views, shared by every agent instance in the process.
        /// </summary>
        public static bool IsReportProgress
        {
            get { return _IsReportProgress; }
        }

        public static int CallGetStatusCount
        {
            get { return _callGetStatusCount; }
        }

        #endregion

        #region Get Capabilities
        /// <summary>
        /// Gets the capabilities.
        /// </summary>
        /// <returns></returns>
        public CapabilityResponse GetCapabilities()
        {
            // Fixed capability table. Keyvalue is the string "true" or "false", not a boolean.
            // Set-Proxy, Set-UNCCredential and Get-UpdateParameters are advertised as "false".
            Capability[] capabilityList =
                new Capability[]
                {
                    new Capability()
                    {
                        Key = "Get-AvailableUpdates",
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = "Do-DownloadAndInstallUpdates",
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = "Do-ControlUpdateProgress",
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = "Set-Proxy",
                        Keyvalue = "false"
                    },
                    new Capability()
                    {
                        Key = "Set-UNCCredential",
                        Keyvalue = "false"
                    },
                    new Capability()
                    {
                        Key = "Get-CriticalUpdateNumber",
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = "Get-UpdateSchedule",
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = "Set-UpdateSchedule",
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = "Get-UpdateParameters",
                        Keyvalue = "false"
                    },
                    new Capability()
                    {
                        Key = "Get-UpdateHistory",
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = "Get-MostRecentUpdateInfo",
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = "Do-ExitWindows",
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = ContractConstants.Get.CommandNameSetIgnoredUpdates,
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = ContractConstants.Get.CommandNameGetIgnoredUpdates,
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = ContractConstants.Get.CommandNameDoUnloadPlugin,
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = ContractConstants.Get.CommandNameCommonDownloadAndInstall,
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = ContractConstants.Get.CommandNameDeleteHisotryItems,
                        Keyvalue = "true"
                    },
                    new Capability()
                    {
                        Key = ContractConstants.Get.CommandNameInsertHistoryItems,
                        Keyvalue = "true"
                    },

                };
            return new CapabilityResponse()
            {
                CapabilityList = capabilityList
            };
        }
        #endregion
        #region Set Proxy, Set UNC Credential

        /// <summary>
        /// Sets the proxy.
        /// </summary>
        /// <param name="requestXml">The request XML.</param>
        /// <returns>SetProxyResponse</returns>
        public SetProxyResponse SystemUpdate_SetProxy(SetProxyRequest requestXml)
        {
            var resp = new SetProxyResponse();
            try
            {

                // Any non-null request is answered with Success and no proxy setting is read. A
                // null request leaves Status unset.
                if (null != requestXml)
                {
                    resp.Status = Result.Success.ToString();
                }

            }
            catch (Exception ex)
            {
                resp.Status = Result.Failure.ToString();
                logger.Info(string.Format("Exception while handling Set-Proxy contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
            }
            return resp;

        }

        /// <summary>
        /// Sets the unc credential.
        /// </summary>
        /// <param name="requestXml">The request XML.</param>
        public SetUNCCredentialResponse SetUNCCredential(SetUNCCredentialRequest requestXml)
        {
            var resp = new SetUNCCredentialResponse();
            try
            {
                // As with Set-Proxy, any non-null request yields Success, and a null request
                // leaves Status unset.
                if (null != requestXml)
                {
                    resp.Status = Result.Success.ToString();
                }
            }
            catch (Exception ex)
            {
                resp.Status = Result.Failure.ToString();
                logger.Info(string.Format("Exception while handling Set-UNCCredential contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
            }
            return resp;
        }
        #endregion

        public bool LaunchUwp(String familyName)
        {
            logger.Info("Launch application:" + familyName);
            uint pid = 0;
            try
            {
                // Activation is attempted only for an installed package. The launch counts as
                // successful only when activation reports a non-zero process ID; a missing package
                // or any exception gives false.
                bool bInstalled = new PackageLocator().IsUWPInstalled(familyName);
                if (bInstalled)
                {
                    logger.Info(familyName + " is installed, trying to launch with appUserModelId: " + familyName + "!App");
                    // Activation runs inside the impersonation scope, and disposing the helper at
                    // the end of the using block ends that scope.
                    using (ImpersonateHelper helper = new ImpersonateHelper(false))
                    {
                        ApplicationActivationHelper.ActivateApplication(familyName + "!App", string.Empty, ActivateOptions.NoErrorUI | ActivateOptions.NoSplashScreen, out pid);
                    }
                }
                else
                {
                    logger.Info(familyName + " not installed");
                }
            }
            catch (Exception e)
            {
                logger.Info("Exception while trying to launch application. " + e.Message);
            }

            return pid == 0 ? false : true;
        }

        public void SetMetricsPreference()
        {
            string metricsSwitch = string.Empty;
            try
            {
                // Reads the com.evritra.companion value under the current user's Metrics key. "1"
                // sets MetricsEnabled to YES and "0" sets it to NO. Any other text leaves the
                // earlier MetricsEnabled value in place, but the value is still logged at the end.
                var systemRegistrySystem = new SystemContextRegistrySystem();
                RegistryContainer _RegistryContainerMetrics = systemRegistrySystem.LoadContainer(@"HKEY_CURRENT_USER\SOFTWARE\Evritra\Metrics");
                if (null != _RegistryContainerMetrics)
                {
                    IContainerValue _ContainerValueCompanion = _RegistryContainerMetrics.GetValue("com.evritra.companion");
                    if (null != _ContainerValueCompanion)
                    {
                        metricsSwitch = _ContainerValueCompanion.GetValueAsString();
                        if ("1" == metricsSwitch)
                        {
                            EnvironmentManager.Instance.MetricsEnabled = MetricsSwitch.YES.ToString();
                        }
                        else if ("0" == metricsSwitch)
                        {
                            EnvironmentManager.Instance.MetricsEnabled = MetricsSwitch.NO.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception SetMetricsPreference " + ex.Message);
            }
            // The "unable to get" message is logged when the key or value was absent, when reading
            // threw before the value was read, or when the stored value was empty.
            if (string.Empty == metricsSwitch || null == metricsSwitch)
            {
                logger.Info("Unable to get metrics setting");
            }
            logger.Info("MetricsEnabled is " + EnvironmentManager.Instance.MetricsEnabled);
        }

        #region Delete History Files
        /// <summary>
        /// Each item is treated as a history record identifier and deleted one at a time. A null
        /// HistoryItems list throws from the foreach, and the result is read back only after every
        /// delete.
        /// </summary>
        internal UpdateHistory DeleteUpdateHistoryItems(DeleteHistoryItemsRequest requestXml)
        {
            foreach (string Item in requestXml.HistoryItems)
            {
                UpdateHistoryRecorder.Instance.Delete(Item);
            }
            return this.GetUpdateRecord();
        }

        #endregion
        #region Insert History Items

        internal UpdateHistory InsertUpdateHistoryItems(InsertHistoryItemsRequest requestXml)
        {
            // Fills both maps from the plugin database by reference: the first maps a package ID
            // to its Update, and the second is keyed by Update. Only the first map is used for
            // lookups below.
            Dictionary<string, Update> dictionary = new Dictionary<string, Update>();
            Dictionary<Update, string> dictionary2 = new Dictionary<Update, string>();
            PluginDataBase.Instance.GetPluginDataBase(ref dictionary, ref dictionary2);
            UpdateHistoryManager historyManager = new UpdateHistoryManager();
            foreach (dynamic item in requestXml.HistoryItems)
            {
                string packageId = item.packageID;
                string status = item.installationStatus;
                // Items whose packageID is not in the plugin database are skipped without logging.
                if (dictionary.ContainsKey(packageId))
                {                    
                    Update update = dictionary[packageId];
                    UpdateStatus statusSave;
                    String statusString;
                    // Maps the incoming status to the stored enum and the history label. For
                    // example, "InstallFailed" gives InstallationFailed with "InstallFailed", and
                    // "Success" gives InstalledSuccessfully with "InstallSuccess". Any other text,
                    // including null, gives NotInstalled.
                    switch (status)
                    {
                        case "Success":
                            statusSave = UpdateStatus.InstalledSuccessfully;
                            statusString = "InstallSuccess";
                            break;
                        case "InstallFailed":
                            statusSave = UpdateStatus.InstallationFailed;
                            statusString = "InstallFailed";
                            break;
                        case "Canceled":
                            statusSave = UpdateStatus.InstallationCanceled;
                            statusString = "Canceled";
                            break;
                        case "DownloadFailed":
                            statusSave = UpdateStatus.DownloadFailed;
                            statusString = "DownloadFailed";
                            break;
                        default:
                            statusSave = UpdateStatus.NotInstalled;
                            statusString = "NotInstalled";
                            break;
                    }
                    // Stamps the update with the current local time in ticks before any history or
                    // database write, so every record below carries the same install date.
                    update.InstallDate = DateTime.Now.Ticks;
                    historyManager.SaveUpdateHistory(update, statusString, "Status: " + statusSave.ToString());
                    UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(update, statusSave);
                    DataBase.Instance.ChangeInstallDate(update, false);
                    DataBase.Instance.ChangeStatus(update, statusSave);
                    historyManager.SaveUpdateHistory(update, statusString, "Status: " + statusSave.ToString());

                    // Evritra Vantge LE need export WMI
                    if (EnvironmentUtilities.IsVantageLEInstalled())
                    {
                        historyManager.ExportUpdateHistoryToWmi();
                    }                    

                    logger.Info(string.Format("Saving update in History and WMI. Update: {0}, Status {1} ", update.Title, update.Status));
                }
            }
           
            // Returns the whole history after all items are processed, not just the inserted
            // entries.
            return this.GetUpdateRecord();
        }

        #endregion

       
    }
}
