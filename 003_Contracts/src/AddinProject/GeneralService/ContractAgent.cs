/*
 * Serves JSON requests that check, download, install or look up the launch path of apps listed in
 * a signed catalog. DoDownloadCommonApplication parses the request and dispatches on its Action.
 * The download flows fetch and validate the catalog, then the per-app descriptor XML, which
 * deserializes into AppInformation. From there they resolve the installer URL, either fixed or
 * returned by a helper DLL, download and verify the installer, expand it if it is a CAB, and run
 * it in system, user or admin context. Progress and outcome live in three places: the static
 * appStatusDict, per-app registry values under HKLM written by MarkState, and a static
 * intermediateResponse that relays the latest progress to GetStatus pollers. InstallResetEvent
 * lets only one installer run at a time.
 */
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Tvsu.Environment;
using Tvsu.Util;
using Telrevex.DataTypes;
using Evritra.Vantage.SystemUpdateAddin.GeneralService.DataType;

namespace Evritra.Vantage.SystemUpdateAddin.GeneralService
{
    /// <summary>
    /// Each instance keeps its own FirstRetry and WillSendMetrics flags. The status dictionary, the
    /// install gate and the last progress response are static, so a GetStatus request on one
    /// instance sees work started by another instance.
    /// </summary>
    public class ContractAgent
    {
        private Dictionary<string, CancellationTokenSource> CancellationTokenSourceMap { get; set; } = new Dictionary<string, CancellationTokenSource>();
        /// <summary>
        /// The event starts signaled, so the first WaitOne in InstallApplication passes at once. It
        /// resets after each successful wait, so a second installer blocks until the first one's
        /// finally calls Set.
        /// </summary>
        private static AutoResetEvent InstallResetEvent = new AutoResetEvent(true);
        /// <summary>
        /// Keyed by AppID. Only SetApplicationStatus writes it and GetCurrentApplicationStatus
        /// reads it. Entries are never removed, so the last recorded status for an app remains
        /// until the next request for that app overwrites it.
        /// </summary>
        private static Dictionary<string, ApplicationStatus> appStatusDict = new Dictionary<string, ApplicationStatus>();
        /// <summary>
        /// Holds the most recent progress Response built by ReportProgress. GetCurrentStatus hands
        /// it to its own callback and then sets it to null, so each stored update is relayed to a
        /// poller at most once. A newer update overwrites an older one that has not yet been
        /// consumed.
        /// </summary>
        private static Response intermediateResponse = null;
        /// <summary>
        /// ReportProgress and GetCurrentStatus both take this lock before touching
        /// intermediateResponse.
        /// </summary>
        public static object intermediateResponseLock = new object();

        /// <summary>
        /// DownloadApplication's failure path calls HandleRetryDownloadAfterFirstError, which
        /// retries only while this is true and clears it before the nested download. The flag is
        /// set back to true after the retry returns. As a result, a failed top-level download gets
        /// exactly one retry, and the nested attempt's own failure cannot start a second one.
        /// </summary>
        public bool FirstRetry
        {
            get => _firstRetry;
            set => _firstRetry = value;
        }

        private bool _willSendMetrics;
        /// <summary>
        /// Set once per request in DoDownloadCommonApplication. HandleDownloadAndInstallMetrics
        /// sends an event only while this is true.
        /// </summary>
        public bool WillSendMetrics
        {
            get => _willSendMetrics;
            set => _willSendMetrics = value;
        }

        private bool _firstRetry = true;
        /// <summary>
        /// The path is built by plain string concatenation, not Path.Combine. The folder returned
        /// by GetAppDataFolder must therefore end in a separator for the file to land inside it.
        /// The file holds a serialized list of whole AppInformation objects, read by
        /// GetLocalApplicationLaunchPaths and rewritten by SaveLocalApplicationLaunchPaths.
        /// </summary>
        private string applicationLaunchPathXml = EnvironmentManager.GetAppDataFolder() + @"GeneralDownload\ApplicationLaunchPaths.xml";
        /// <summary>
        /// HandlePostInstallationOperations compares this to info.AppID with ==, which is ordinal
        /// and case-sensitive. A catalog ID with different letter case would not trigger the
        /// post-install step.
        /// </summary>
        private string FBMessengerAppID = "59FD1A7F-B96C-492A-B7BC-31F6961225DA";

        public ContractAgent()
        {
            // The later Path.Combine writes for catalog, descriptor and installer need this root
            // folder to exist; per-app subfolders are created separately by CreateAppFolder.
            InitialFolder();
        }

        /// <summary>
        /// Returns true as soon as any registry value name (an AppID written by MarkState) reads
        /// back as Downloading or Installing. An empty key, a missing key or any exception gives
        /// false; exceptions are also logged.
        /// </summary>
        public static bool CheckThirdRequestRunning()
        {
            bool isRunning = false;
            try
            {
                RegistryKey installPathRg = null;
                // On a 64-bit OS the key path includes WOW6432Node; otherwise it sits directly
                // under SOFTWARE. The same branch appears in InitialRegistry,
                // GetApplicationDownloadOrInstallState and MarkState, so all four read and write
                // the same location.
                if (System.Environment.Is64BitOperatingSystem)
                {
                    installPathRg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", true);
                    if (installPathRg == null)
                    {
                        // If the key is absent it is created with read/write access to the
                        // subtree. Creating a key under HKLM needs write rights there; without
                        // them the exception reaches the catch and the method reports not running.
                        installPathRg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\WOW6432Node\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }
                else
                {
                    installPathRg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", true);
                    if (installPathRg == null)
                    {
                        installPathRg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }

                if (installPathRg != null)
                {
                    // The names enumerated are value names, not subkeys: MarkState stores one
                    // string value per AppID directly on this key.
                    String[] subKeys = installPathRg.GetValueNames();
                    foreach (var subKeyName in subKeys)
                    {
                        // GetApplicationDownloadOrInstallState reopens the registry key on every
                        // call. This condition can therefore call it twice for the same name, and
                        // a state change between the two reads is possible.
                        if ((GetApplicationDownloadOrInstallState(subKeyName) == GenericDownloadAndInstallStatus.Downloading)
                            || (GetApplicationDownloadOrInstallState(subKeyName) == GenericDownloadAndInstallStatus.Installing))
                        {
                            isRunning = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Error checking the running status.");
            }
            return isRunning;
        }

        /// <summary>
        /// Removes every value whose state parses as Downloading or Installing and leaves any other
        /// values alone. After this runs, CheckThirdRequestRunning returns false, and
        /// DownloadApplication no longer refuses on an Installing mark, until MarkState records a
        /// new busy state.
        /// </summary>
        public static void InitialRegistry()
        {
            LogUtil.Logger.Info("Initial the registry for third party request.");
            try
            {
                RegistryKey installPathRg = null;
                if (System.Environment.Is64BitOperatingSystem)
                {
                    installPathRg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", true);
                    if (installPathRg == null)
                    {
                        installPathRg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\WOW6432Node\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }
                else
                {
                    installPathRg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", true);
                    if (installPathRg == null)
                    {
                        installPathRg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }

                if (installPathRg != null)
                {
                    // GetValueNames returns an array copy, so deleting values inside the loop does
                    // not disturb the enumeration.
                    String[] subKeys = installPathRg.GetValueNames();
                    foreach (var subKeyName in subKeys)
                    {
                        if ((GetApplicationDownloadOrInstallState(subKeyName) == GenericDownloadAndInstallStatus.Downloading)
                            || (GetApplicationDownloadOrInstallState(subKeyName) == GenericDownloadAndInstallStatus.Installing))
                        {
                            installPathRg.DeleteValue(subKeyName);
                        }
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Failed initalize the registry recording downloading or installing states.");
            }
        }

        private void InitialFolder()
        {
            // Created once per instance; any failure here throws out of the constructor.
            if (!Directory.Exists(Constants.GeneralDownloadFolder))
            {
                Directory.CreateDirectory(Constants.GeneralDownloadFolder);
            }
        }

        /// <summary>
        /// Always returns a Response with ErrorCode 0 and "Succeed". The real outcome
        /// (ResultStatus, CancelState, Comment, ExitCode, LaunchPath) travels as JSON in Payload.
        /// The response object is passed by ref to every handler so each can fill it in.
        /// </summary>
        public Response DoDownloadCommonApplication(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            // Refreshes EnvironmentManager.Instance.MetricsEnabled from the user's registry before
            // any metrics decision is made for this request.
            SetMetricsPreference();
            // Reset Cached lists of App enablement flags
            MetricEventFactory.HandleAppMetricsDynamicList();
            // Starts as NotFinished. An unrecognised Action falls through the default case and
            // returns that value unchanged.
            DownloadAndInstallAppComponentResponse response = new DownloadAndInstallAppComponentResponse() { ResultStatus = DoDownloadAndInstallResultStatus.NotFinished };
            DownloadAndInstallAppComponentRequest request = SerializeUtil.Serialization<DownloadAndInstallAppComponentRequest>.FromJson(payload);
            // A payload that fails to parse sets BadRequest but does not return early.
            // CreateAppFolder(null) then throws from Path.Combine before the switch, so the catch
            // below adds a Comment and the payload still carries BadRequest.
            if (request == null)
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.BadRequest;
            }
            response.AppID = request?.AppID;

            bool continueUntilFinish = false;
            // The comparison ignores case, so "TRUE" and "true" both match. A null or any other
            // value leaves continueUntilFinish false.
            if (string.Compare(request?.ContinueDownloadWhileExit, "true", true) == 0)
            {
                continueUntilFinish = true;
            }

            LogUtil.Logger.Error($"Continue downloading is {continueUntilFinish}, " + (continueUntilFinish ? "will" : "won't") + " continue downloading after app exit");

            // Metrics are decided per AppID here and cached in WillSendMetrics for every
            // HandleDownloadAndInstallMetrics call made during this request.
            WillSendMetrics = MetricEventFactory.ShouldSendDownloadAndInstallMetrics(request?.AppID);

            try
            {
                CreateAppFolder(request?.AppID);
                switch (request?.Action)
                {
                    case ActionType.GetStatus:
                        {
                            GetCurrentStatus(request, progressCallback, cancellationToken, ref response);
                            break;
                        }
                    case ActionType.GetLaunchPath:
                        {
                            GetLaunchUrl(request, progressCallback, cancellationToken, ref response);
                            break;
                        }
                    case ActionType.DownloadOnly:
                        {
                            // When the download should stop on caller cancellation, a callback
                            // records which phase was cancelled. When continueUntilFinish is true,
                            // the handler is given CancellationToken.None instead, so a cancel
                            // from the caller neither stops the work nor sets CancelState.
                            if (!continueUntilFinish)
                            {
                                cancellationToken.Register(() =>
                                {
                                    response.CancelState = CancelStates.DownloadingCancelled;
                                });
                            }

                            DownloadApplication(request,
                                                progressCallback,
                                                continueUntilFinish ? CancellationToken.None : cancellationToken,
                                                ref response);
                            break;
                        }
                    // The enum member is spelled InstallOny; this case handles installing an
                    // installer that is already in the app folder, with no download.
                    case ActionType.InstallOny:
                        {
                            if (!continueUntilFinish)
                            {
                                cancellationToken.Register(() =>
                                {
                                    response.CancelState = CancelStates.InstallingCancelled;
                                });
                            }

                            InstallApplicationOnly(request,
                                                   progressCallback,
                                                   continueUntilFinish ? CancellationToken.None : cancellationToken,
                                                   ref response);
                            break;
                        }
                    case ActionType.DownloadAndInstall:
                        {
                            // This path also registers DownloadingCancelled, so a cancel that
                            // arrives during the install phase is still reported as a download
                            // cancellation.
                            if (!continueUntilFinish)
                            {
                                cancellationToken.Register(() =>
                                {
                                    response.CancelState = CancelStates.DownloadingCancelled;
                                });
                            }

                            DownloadAndInstallApplication(request,
                                                          progressCallback,
                                                          continueUntilFinish ? CancellationToken.None : cancellationToken,
                                                          ref response);
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Error handling the " + request?.Action);
                response.Comment = "Error handling the " + request?.Action;
            }

            return new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = response.ToJson(),
                Type = ResponseType.HorizonContract,
            };
        }

        /// <summary>
        /// Reads the metrics switch from HKEY_CURRENT_USER. "1" sets MetricsEnabled to YES and "0"
        /// sets it to NO. Any other value, a missing value or an exception leaves the previous
        /// MetricsEnabled untouched and only logs.
        /// </summary>
        public void SetMetricsPreference()
        {
            String strValue = String.Empty;
            try
            {
                // Determine if Vantage metrics data preference is opt out at Vantage level first
                Common.telrevex_util.IRegistrySystem registrySystem = new Common.telrevex_util.SystemContextRegistrySystem();
                Common.telrevex_util.RegistryContainer vantageRegItem = registrySystem.LoadContainer("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\Metrics");

                if (vantageRegItem != null)
                {
                    Common.telrevex_util.IContainerValue MetricComponentEnabledContainer = vantageRegItem.GetValue("com.evritra.companion");
                    if (MetricComponentEnabledContainer != null)
                    {
                        strValue = MetricComponentEnabledContainer.GetValueAsString();
                        if (strValue == "1")
                        {
                            EnvironmentManager.Instance.MetricsEnabled = SystemUpdateAgent.MetricsSwitch.YES.ToString();
                        }
                        else if (strValue == "0")
                        {
                            EnvironmentManager.Instance.MetricsEnabled = SystemUpdateAgent.MetricsSwitch.NO.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception SetMetricsPreference " + ex.Message);
            }
            // strValue stays String.Empty when the key or value was missing or an exception
            // happened before it was read, which is what this check reports.
            if (String.Empty == strValue || strValue == null)
            {
                LogUtil.Logger.Info("Unable to get metrics setting");
            }
            LogUtil.Logger.Info("MetricsEnabled is " + EnvironmentManager.Instance.MetricsEnabled);
        }

        /// <summary>
        /// Decides where the descriptor comes from, then reports status, optionally waiting until a
        /// running download or install changes state. When the network is up and the cached
        /// descriptor is missing or at least 30 days old by CreationTime, it downloads with a time
        /// cap; otherwise it uses the local file. For example, a file created 10 days ago gives
        /// CreationTime + 30 days still 20 days ahead, so Compare returns a positive value and the
        /// local copy is used. A file created 31 days ago gives a negative value and triggers a
        /// download.
        /// </summary>
        private void GetCurrentStatus(DownloadAndInstallAppComponentRequest request, Action<Response> intermediateResponseFunction, CancellationToken cancellationToken, ref DownloadAndInstallAppComponentResponse response)
        {
            Telrevex.DataTypes.AppInformation info = null;

            //Get AppInformation
            bool needDownloadDescriptorFile = true;
            if (Tvsu.Util.Tools.IsNetworkAvailable())
            {
                string filePath = Path.Combine(Constants.GeneralDownloadFolder, request.AppID, request.AppID + ".xml");
                if (File.Exists(filePath))
                {
                    FileInfo file = new FileInfo(filePath);
                    if (DateTime.Compare(file.CreationTime.AddDays(30), DateTime.Now) > 0)
                        needDownloadDescriptorFile = false;
                }
            }
            else
            {
                // Offline, the download is skipped even if no local file exists.
                // GetAppInformationFromLocal then returns null and the response reports
                // NotFinished.
                needDownloadDescriptorFile = false;
            }

            if (needDownloadDescriptorFile == true)
            {
                // GetAppInformationWithTimeOut falls back to the local file itself when the
                // download yields nothing, so info is null only when neither source produced
                // parsable XML.
                info = GetAppInformationWithTimeOut(request, cancellationToken, ref response);

                if (info != null)
                {
                    LogUtil.Logger.Info("Need download or update descriptor, try downloading " + info.AppID);
                }
            }
            else
            {
                LogUtil.Logger.Info("Offline or descriptor not expired, using local descriptor");
                // A malformed local file throws out of GetAppInformationFromLocal. It is not
                // caught in this method and reaches the catch in DoDownloadCommonApplication.
                info = GetAppInformationFromLocal(request);
            }

            if (info != null)
            {
                ApplicationStatus currentStatus = GetCurrentApplicationStatus(info);
                
                // Only DownloadAndInstallApplication writes Downloading into appStatusDict, and
                // only InstallApplication writes InstallerRunning. This wait therefore lasts only
                // while one of those flows is active for the AppID, and it ends once that flow
                // records a different status.
                if (request.ReportDownloadProgress)
                {
                    while (currentStatus.ResultStatus == DoDownloadAndInstallResultStatus.Downloading || currentStatus.ResultStatus == DoDownloadAndInstallResultStatus.InstallerRunning)
                    {
                        if (intermediateResponseFunction != null)
                        {
                            lock (intermediateResponseLock)
                            {
                                // Consume and clear happen under the same lock ReportProgress uses
                                // to store, so an update is never both forwarded and lost.
                                if (intermediateResponse != null)
                                {
                                    intermediateResponseFunction(intermediateResponse);
                                    intermediateResponse = null;
                                }
                            }
                        }
                        // Polls once a second; the request thread blocks for the whole download or
                        // install.
                        Thread.Sleep(1000);
                        currentStatus = GetCurrentApplicationStatus(info);
                    }
                }

                response.AppID = request.AppID;
                response.LaunchPath = info.LaunchPath;
                response.ResultStatus = currentStatus.ResultStatus;
                // RC is int.MinValue while no installer exit code has been recorded, for example
                // during Downloading or after a download-only run.
                response.ExitCode = currentStatus.RC;
            }
            else
            {

                // No descriptor could be read: the caller gets NotFinished with an empty launch
                // path and exit code 0.
                response.AppID = request.AppID;
                response.LaunchPath = string.Empty;
                response.ResultStatus = DoDownloadAndInstallResultStatus.NotFinished;
                response.ExitCode = 0;
            }
        }

        /// <summary>
        /// Reads the cached descriptor from the per-app folder without downloading anything.
        /// Returns null when the file is missing or empty; a deserialization error propagates to
        /// the caller.
        /// </summary>
        private static Telrevex.DataTypes.AppInformation GetAppInformationFromLocal(DownloadAndInstallAppComponentRequest request)
        {
            Telrevex.DataTypes.AppInformation info = null;
            string filePath = Path.Combine(Constants.GeneralDownloadFolder, request.AppID, request.AppID + ".xml");
            if (File.Exists(filePath))
            {
                string xmlStr = File.ReadAllText(filePath, Encoding.UTF8);
                if (!string.IsNullOrEmpty(xmlStr))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Telrevex.DataTypes.AppInformation));
                    using (TextReader textReader = new StringReader(xmlStr))
                    {
                        // DtdProcessing.Ignore and a null XmlResolver mean any DOCTYPE is skipped
                        // and nothing external is fetched. Namespaces = false reads prefixed names
                        // literally. Whitespace-only nodes are dropped, and only character
                        // entities are expanded. The other descriptor and launch-path readers use
                        // the same settings.
                        using (XmlTextReader reader = new XmlTextReader(textReader)
                        {
                            Namespaces = false,
                            DtdProcessing = DtdProcessing.Ignore,
                            WhitespaceHandling = WhitespaceHandling.None,
                            Normalization = true,
                            XmlResolver = null,
                            EntityHandling = EntityHandling.ExpandCharEntities
                        })
                        {
                            info = (Telrevex.DataTypes.AppInformation)serializer.Deserialize(reader);
                        }
                    }
                }
            }
            return info;

        }

        /// <summary>
        /// Detection takes precedence over the in-memory record. If DetectInstall is set and the
        /// app is detected, the result is InstalledBefore with RC 0. If it is not detected, a
        /// stored InstallDone is turned into NotFinished, since the check says the app is absent,
        /// and an app with no record gets NotFinished with RC -1. Without a DetectInstall rule, the
        /// stored status is returned as is, or NotFinished with int.MinValue.
        /// </summary>
        private ApplicationStatus GetCurrentApplicationStatus(Telrevex.DataTypes.AppInformation info)
        {
            ApplicationStatus currentStatus = new ApplicationStatus(DoDownloadAndInstallResultStatus.NotFinished, int.MinValue);
            if (info.DetectInstall != null)
            {
                if (ValidationTool.DetectInstall(info.DetectInstall))
                {
                    currentStatus.ResultStatus = DoDownloadAndInstallResultStatus.InstalledBefore;
                    currentStatus.RC = 0;
                }
                else if (appStatusDict.ContainsKey(info.AppID))
                {
                    // currentStatus is the same object held in appStatusDict, not a copy. The
                    // downgrade below therefore also changes the stored entry.
                    currentStatus = appStatusDict[info.AppID];
                    if (currentStatus.ResultStatus == DoDownloadAndInstallResultStatus.InstallDone)
                    {
                        currentStatus.ResultStatus = DoDownloadAndInstallResultStatus.NotFinished;
                    }
                }
                else
                {
                    currentStatus.ResultStatus = DoDownloadAndInstallResultStatus.NotFinished;
                    currentStatus.RC = -1;
                }
            }
            else if (appStatusDict.ContainsKey(info.AppID))
            {
                currentStatus = appStatusDict[info.AppID];
            }

            return currentStatus;
        }

        /// <summary>
        /// Prefers a freshly downloaded descriptor (useCachedFile is false) and falls back to the
        /// entry in the launch-path cache file. Whichever is found is written back to that cache.
        /// ResultStatus is always NotFinished here, and LaunchPath is null when neither source
        /// knows the app.
        /// </summary>
        private void GetLaunchUrl(DownloadAndInstallAppComponentRequest request,
                                  Action<Response> intermediateResponseFunction,
                                  CancellationToken cancellationToken,
                                  ref DownloadAndInstallAppComponentResponse response)
        {
            Telrevex.DataTypes.AppInformation info = null;
            Telrevex.DataTypes.AppInformation cachedInfo = null;
            List<Telrevex.DataTypes.AppInformation> infoList = null;

            info = GetAppInformation(request, intermediateResponseFunction, false, cancellationToken, ref response);
            // infoList receives the whole cached list so that SaveLocalApplicationLaunchPaths can
            // rewrite the file with the other apps' entries kept.
            GetLocalApplicationLaunchPaths(request.AppID, ref cachedInfo, ref infoList);
            if (info == null && cachedInfo != null)
            {
                info = cachedInfo;
            }
            if (info != null)
            {
                SaveLocalApplicationLaunchPaths(info, infoList);
            }

            response.AppID = request.AppID;
            response.LaunchPath = info?.LaunchPath;
            response.ResultStatus = DoDownloadAndInstallResultStatus.NotFinished;
        }

        /// <summary>
        /// Inserts or replaces an entry by AppID, ignoring case. An existing entry is replaced only
        /// when its LaunchPath differs ignoring case: cached "C:\App\a.exe" against new
        /// "c:\app\A.EXE" counts as equal and nothing is written. The whole AppInformation object
        /// is stored, not just the path.
        /// </summary>
        private void SaveLocalApplicationLaunchPaths(Telrevex.DataTypes.AppInformation info, List<Telrevex.DataTypes.AppInformation> list)
        {
            try
            {
                if (list == null)
                {
                    list = new List<Telrevex.DataTypes.AppInformation>();
                }
                bool needSave = false;
                Telrevex.DataTypes.AppInformation localApp = list.Find(x => string.Compare(x.AppID, info.AppID, true) == 0);
                if (localApp == null)
                {
                    list.Add(info);
                    needSave = true;
                }
                else
                {
                    if (string.Compare(localApp.LaunchPath, info.LaunchPath, true) != 0)
                    {
                        list.Remove(localApp);
                        list.Add(info);
                        needSave = true;
                    }
                }

                if (needSave)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<Telrevex.DataTypes.AppInformation>));
                    // The old file is deleted before writing. If serialization then throws, the
                    // catch only logs, and the next read of a missing or partial file fails inside
                    // GetLocalApplicationLaunchPaths' own catch and yields no cached entry.
                    if (File.Exists(applicationLaunchPathXml))
                    {
                        File.Delete(applicationLaunchPathXml);
                    }

                    using (XmlTextWriter writer = new XmlTextWriter(applicationLaunchPathXml, Encoding.UTF8))
                    {
                        serializer.Serialize(writer, list);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Save " + info.AppID + " launch path to local failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Fills both ref outputs from the launch-path cache file. When the file is missing or any
        /// read or deserialize step throws, the outputs keep whatever the caller passed in, which
        /// is null from GetLaunchUrl. AppID matching ignores case.
        /// </summary>
        private void GetLocalApplicationLaunchPaths(string appID, ref Telrevex.DataTypes.AppInformation info, ref List<Telrevex.DataTypes.AppInformation> list)
        {
            try
            {
                if (File.Exists(applicationLaunchPathXml))
                {
                    string xmlStr = File.ReadAllText(applicationLaunchPathXml, Encoding.UTF8);
                    XmlSerializer serializer = new XmlSerializer(typeof(List<Telrevex.DataTypes.AppInformation>));
                    using (TextReader textReader = new StringReader(xmlStr))
                    {
                        using (XmlTextReader reader = new XmlTextReader(textReader)
                        {
                            Namespaces = false,
                            DtdProcessing = DtdProcessing.Ignore,
                            WhitespaceHandling = WhitespaceHandling.None,
                            Normalization = true,
                            XmlResolver = null,
                            EntityHandling = EntityHandling.ExpandCharEntities
                        })
                        {
                            list = (List<Telrevex.DataTypes.AppInformation>)serializer.Deserialize(reader);
                            info = list?.Find(x => string.Compare(x.AppID, appID, true) == 0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("failed to get launch path. " + ex.Message);
            }
        }

        /// <summary>
        /// Path.Combine runs outside the try, so a null name throws to the caller. Errors from
        /// checking or creating the directory are only logged.
        /// </summary>
        private void CreateAppFolder(string name)
        {
            string targetDir = System.IO.Path.Combine(Constants.GeneralDownloadFolder, name);
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                    LogUtil.Logger.Info(targetDir + " is created.");
                }
            }
            catch
            {
                LogUtil.Logger.Error(targetDir + " is created.");
            }
        }

        /// <summary>
        /// Runs the full flow. The appStatusDict entry moves NotFinished, then Downloading, then
        /// InstallerRunning (set inside InstallApplication), and ends as InstallDone, NotFinished
        /// or InstalledBefore. Registry marks are set and cleared by DownloadApplication and
        /// InstallApplication. Every exit path passes through the finally that releases the
        /// keep-alive.
        /// </summary>
        private void DownloadAndInstallApplication(DownloadAndInstallAppComponentRequest request,
                                                   Action<Response> intermediateResponseFunction,
                                                   CancellationToken token,
                                                   ref DownloadAndInstallAppComponentResponse response)
        {
            // Skipped for CancellationToken.None, which is what continueUntilFinish passes. A real
            // token that is already cancelled runs the callback immediately during Register, so
            // status, progress and the cancel metric are sent before any work starts.
            if (token != CancellationToken.None)
            {
                token.Register(() =>
                {
                    SetApplicationStatus(request.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.NotFinished));
                    LogUtil.Logger.Info("DownloadAndInstallApplication " + request.AppID + " is cancelled.");
                    ReportProgress(request, ProgressStatus.Cancelled, 100, intermediateResponseFunction);
                    HandleDownloadAndInstallMetrics(request.AppID, string.Empty, MetricResultStatus.FailedDownload, "Cancel");
                });
            }

            try
            {
                // Paired with CancelKeepAlive in the finally so that early returns and exceptions
                // also release it.
                AddinEnvironment.RequestKeepAlive();
                SetApplicationStatus(request.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.NotFinished, int.MinValue));
                // useCachedFile is false, so the catalog and descriptor are always downloaded. A
                // null result leaves whatever ResultStatus the descriptor step set, or NotFinished
                // if the AppID is not a GUID.
                Telrevex.DataTypes.AppInformation info = GetAppInformation(request, intermediateResponseFunction, false, token, ref response);
                if (info == null)
                {
                    return;
                }

                SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.Downloading, int.MinValue));
                if (DownloadApplication(info, request, intermediateResponseFunction, token, ref response, false))
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.DownloadSuccess;
                    // An app that is already present is not reinstalled: the download still
                    // happens, and the result becomes InstalledBefore.
                    if (!ValidationTool.DetectInstall(info.DetectInstall))
                    {
                        ReportProgress(request, ProgressStatus.RunningInstaller, 0, intermediateResponseFunction);
                        int rc = InstallApplication(info, token, ref response);
                        // With a DetectInstall rule, the post-install check alone decides success,
                        // whatever exit code the installer returned. Without one, the exit code
                        // decides.
                        if (info.DetectInstall != null)
                        {
                            if (ValidationTool.DetectInstall(info.DetectInstall))
                            {
                                rc = 0;
                                SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallDone, rc));
                                HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.SuccessInstall);
                                HandlePostInstallationOperations(info);
                            }
                            else
                            {
                                SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.NotFinished, rc));
                                HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.FailedInstall, $"rc={rc}");
                            }
                        }
                        else
                        {
                            // A nonzero rc counts as success when Install.Result lists that value
                            // with Type Success. For example, if the list holds value 5 as
                            // Success, rc 5 becomes 0 and the success metric and post-install step
                            // run. An unlisted code keeps its value and is reported as
                            // FailedInstall.
                            if (rc != 0 && !(info.Install?.Result?.Exists(x => x.Value == rc && x.Type == ReturnCodeType.Success) == true))
                            {
                                LogUtil.Logger.Error("The installer exit with rc == " + rc);
                                HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.FailedInstall, $"rc={rc}");
                            }
                            else
                            {
                                rc = 0;
                                HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.SuccessInstall);
                                HandlePostInstallationOperations(info);
                            }
                            // In this branch InstallDone is recorded even for a failing rc, so
                            // GetCurrentApplicationStatus later reports InstallDone together with
                            // that nonzero RC.
                            SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallDone, rc));
                        }
                        response.ExitCode = rc;

                        ReportProgress(request, ProgressStatus.InstallerExited, 0, intermediateResponseFunction);
                        // InstallerExecutedWithError is chosen only when Install.Result exists and
                        // has no entry equal to the final rc. A null Result list compares null ==
                        // false as false and yields Success. Because a listed success code was
                        // already turned into 0, Success then needs an entry with value 0 in the
                        // list.
                        response.ResultStatus = info.Install?.Result?.Exists(x => x.Value == rc) == false ? DoDownloadAndInstallResultStatus.InstallerExecutedWithError : DoDownloadAndInstallResultStatus.Success;
                    }
                    else
                    {
                        response.ResultStatus = DoDownloadAndInstallResultStatus.InstalledBefore;
                        SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstalledBefore));
                        HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.SuccessInstall);
                    }
                }
                else
                {
                    // DownloadApplication has already set the failure ResultStatus; only the
                    // in-memory status is reset here.
                    SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.NotFinished));
                }

              
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Error downloading or installing the " + request.AppID);
                response.ResultStatus = DoDownloadAndInstallResultStatus.UnknownException;
                response.Comment = "Error downloading or installing the " + request.AppID;
                // Any exception in the flow records NotFinished and UnknownException; registry
                // marks are cleared by the finally blocks further down the stack.
                SetApplicationStatus(request.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.NotFinished));
                return;
            }
            finally
            {
                AddinEnvironment.CancelKeepAlive();
            }
        }

        /// <summary>
        /// Installs from an installer already in the per-app folder. GetAppInformation is called
        /// with useCachedFile true: an existing descriptor is used only if it passes validation,
        /// and an existing one that fails yields null with no download attempt. A descriptor that
        /// is not on disk at all is downloaded.
        /// </summary>
        public void InstallApplicationOnly(DownloadAndInstallAppComponentRequest request,
                                           Action<Response> intermediateResponseFunction,
                                           CancellationToken cancellationToken,
                                           ref DownloadAndInstallAppComponentResponse response)
        {
            // Registering on CancellationToken.None is harmless, because that token never fires.
            cancellationToken.Register(() =>
            {
                LogUtil.Logger.Info("InstallApplication " + request.AppID + " is cancelled.");
                ReportProgress(request, ProgressStatus.Cancelled, 100, intermediateResponseFunction);
            });

            Telrevex.DataTypes.AppInformation info = GetAppInformation(request, intermediateResponseFunction, true, cancellationToken, ref response);
            if (info == null)
            {
                return;
            }

            try
            {
                bool fileTrusted = false;
                bool bFileInPath = false;
                string commonDownloadFolder = Constants.GeneralDownloadFolder;
                string filePath = System.IO.Path.Combine(commonDownloadFolder, info.AppID, info.InstallerName);
                // The combined path is normalised with GetFullPath and compared lower-cased with
                // the download root. An AppID or InstallerName containing segments such as "..\.."
                // that resolve outside the folder is rejected as InstallerNotTrusted before the
                // file is touched.
                bFileInPath = System.IO.Path.GetFullPath(filePath).ToLower().StartsWith(commonDownloadFolder.ToLower());
                if (false == bFileInPath)
                {
                    LogUtil.Logger.Warn("The AppID or InstallerName not correct. " + info.AppID + ", " + info.InstallerName);
                    response.ResultStatus = DoDownloadAndInstallResultStatus.InstallerNotTrusted;
                    return;
                }

                // If GetTrustStatus returns true, the checksum is verified with true as its last
                // argument. Otherwise, only when it set preferMicrosoftTrust is the checksum
                // verified with false. In every other case fileTrusted stays false, and the file
                // is deleted.
                bool preferMicrosoftTrust = false;
                if(true == ValidationTool.GetTrustStatus(filePath, ref preferMicrosoftTrust))
                {
                    fileTrusted = ValidationTool.VerifyCheckSum(info, filePath, true);
                }
                else if(true == preferMicrosoftTrust)
                {
                    fileTrusted = ValidationTool.VerifyCheckSum(info, filePath, false);
                }

                if (false == fileTrusted)
                {
                    LogUtil.Logger.Warn("The " + filePath + " is not trusted.");
                    File.Delete(filePath);
                    response.ResultStatus = DoDownloadAndInstallResultStatus.InstallerNotTrusted;
                    return;
                }

                if (!ValidationTool.DetectInstall(info.DetectInstall))
                {
                    int rc = InstallApplication(info, cancellationToken, ref response);

                    // Success codes listed in Install.Result are turned into 0 first, so the
                    // detection check below can still override them.
                    if (rc != 0 &&
                        (info.Install?.Result?.Exists(x => x.Value == rc && x.Type == ReturnCodeType.Success) == true))
                    {
                        rc = 0;
                    }

                    if (info.DetectInstall != null)
                    {
                        if (ValidationTool.DetectInstall(info.DetectInstall))
                        {
                            rc = 0;
                            SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallDone, rc));
                        }
                        else
                        {
                            // A failed post-install check reports -1, replacing whatever code the
                            // installer returned.
                            rc = -1;
                            SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.NotFinished, rc));
                        }
                    }
                    else
                    {
                        // Without a DetectInstall rule, InstallDone is recorded even when rc is
                        // nonzero.
                        SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallDone, rc));
                    }

                    response.ExitCode = rc;
                    // Same rule as in DownloadAndInstallApplication: an error only when a Result
                    // list exists and lacks the final rc.
                    response.ResultStatus = info.Install?.Result?.Exists(x => x.Value == rc) == false ? DoDownloadAndInstallResultStatus.InstallerExecutedWithError : DoDownloadAndInstallResultStatus.Success;
                }
                else
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.InstalledBefore;
                }

            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Error installing the " + info.Name);
                response.ResultStatus = DoDownloadAndInstallResultStatus.UnknownException;
            }
        }

        /// <summary>
        /// Runs the installer behind InstallResetEvent. It marks Installing in the registry and
        /// InstallerRunning in appStatusDict, then dispatches on the descriptor's install context.
        /// It returns int.MinValue when the installer file is missing, the Context is absent, or
        /// launching throws. Afterwards it deletes the installer and the helper DLL whatever the
        /// outcome.
        /// </summary>
        private int InstallApplication(Telrevex.DataTypes.AppInformation info, CancellationToken cancellationToken, ref DownloadAndInstallAppComponentResponse response)
        {
            string commonDownloadFolder = Constants.GeneralDownloadFolder;
            string filename = System.IO.Path.Combine(commonDownloadFolder, info.AppID, info.InstallerName);
            int rc = int.MinValue;
            //Any operations use Installer that cannot be executed at the same time need locking the block 
            InstallResetEvent.WaitOne();
            try
            {
                if (File.Exists(filename))
                {
                    SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallerRunning, int.MinValue));
                    MarkState(info.AppID, GenericDownloadAndInstallStatus.Installing);
                    // Only a descriptor with Install.CmdParameter.Context set is launched;
                    // otherwise ResultStatus becomes DescriptionFileWrongContent and rc stays
                    // int.MinValue.
                    if (info.Install?.CmdParameter?.Context != null)
                    {
                        switch (info.Install.CmdParameter.Context)
                        {
                            case InstallContext.System:
                                rc = LaunchProcessAsSystem(info, info.Install.Visible);
                                break;
                            case InstallContext.User:
                                rc = LaunchProcessAsUser(info, info.Install.Visible);
                                break;
                            case InstallContext.Admin:
                                rc = LaunchProcessAsAdmin(info, info.Install.Visible);
                                break;
                            // Any Context value other than System, User or Admin is run the same
                            // way as User.
                            default:
                                rc = LaunchProcessAsUser(info, info.Install.Visible);
                                break;
                        }
                    }
                    else
                    {
                        response.ResultStatus = DoDownloadAndInstallResultStatus.DescriptionFileWrongContent;
                        LogUtil.Logger.Warn("Install node not valid.");
                        HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.FailedInstall, "Install node not valid");
                    }
                }
                else
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.InstallerNotFound;
                    HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.FailedInstall, "Installer not found");
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Error occured while installing " + System.IO.Path.GetFileName(filename));
                response.ResultStatus = DoDownloadAndInstallResultStatus.InstallException;
            }
            finally
            {
                // Clearing the registry mark (Idle deletes the value) and releasing the gate sit
                // in finally, so an exception from a launcher cannot leave other installs blocked
                // or the app shown as Installing.
                MarkState(info.AppID, GenericDownloadAndInstallStatus.Idle);
                InstallResetEvent.Set();
            }

            // Cleanup runs after the gate is released. Removing the installer means a later
            // install-only request gets InstallerNotFound until the app is downloaded again.
            // Removing AppID.dll makes GetDynamicUrl fetch the helper again next time.
            string commonFolder = Constants.GeneralDownloadFolder;
            string appPath = System.IO.Path.Combine(commonFolder, info.AppID, info.InstallerName);
            string dllPath = System.IO.Path.Combine(commonFolder, info.AppID, info.AppID + ".dll");
            try
            {
                if (File.Exists(appPath))
                {
                    File.Delete(appPath);
                }
                if (File.Exists(dllPath))
                {
                    File.Delete(dllPath);
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error(appPath + " can not be deleted.");
            }
            return rc;
        }

        /// <summary>
        /// Installs an MSIX package by running Add-AppxPackage through PowerShell in the user
        /// session and waiting for it to exit. It returns 0 in every case; LaunchProcessAsUser
        /// checks DetectInstall afterwards to learn the outcome.
        /// </summary>
        public int InstallUWP(string fileName)
        {
            string ps = "system32\\WindowsPowerShell\\v1.0\\powershell.exe";
            string powerShellFullName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), ps);
            string cmdLog = string.Empty;
            string cmdEncoded = string.Empty;
            string arguments = string.Empty;

            int rc = 0;

            cmdLog = "Add-AppxPackage -Path " + QuotePowerShellString(fileName);
            // -enc expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces. The
            // quoted path therefore reaches PowerShell without further command-line escaping.
            cmdEncoded = System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(cmdLog));
            arguments = " -ExecutionPolicy Bypass -enc " + cmdEncoded;

            using (Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher launcher = new Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher())
            {
                launcher.LaunchUserProcess(powerShellFullName, arguments, null, false, false).WaitForExit();
            }

            return rc;
        }

        /// <summary>
        /// Makes a PowerShell single-quoted literal by doubling embedded single quotes. For
        /// example, O'Neil.msix becomes 'O''Neil.msix', and null becomes ''.
        /// </summary>
        private static string QuotePowerShellString(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Ignores a null or empty appID and a null status; otherwise the last write for an AppID
        /// replaces the previous one.
        /// </summary>
        private void SetApplicationStatus(string appID, ApplicationStatus status)
        {
            if (!string.IsNullOrEmpty(appID) && status != null)
            {
                appStatusDict[appID] = status;
            }
        }

        /// <summary>
        /// Download-only entry point. It does not write appStatusDict, so GetStatus waits do not
        /// track it. After the download it optionally moves the file to request.MoveTo. The move
        /// step runs even when the download failed and then only reports that the source file did
        /// not exist.
        /// </summary>
        public void DownloadApplication(DownloadAndInstallAppComponentRequest request,
                                        Action<Response> intermediateResponseFunction,
                                        CancellationToken cancellationToken,
                                        ref DownloadAndInstallAppComponentResponse response)
        {
            // Skipped for CancellationToken.None, which DoDownloadCommonApplication passes when
            // continueUntilFinish is set.
            if (cancellationToken != CancellationToken.None)
            {
                cancellationToken.Register(() =>
                {
                    LogUtil.Logger.Info("DownloadApplication " + request.AppID + " is cancelled.");
                    ReportProgress(request, ProgressStatus.Cancelled, 100, intermediateResponseFunction);
                });
            }

            Telrevex.DataTypes.AppInformation info = GetAppInformation(request, intermediateResponseFunction, false, cancellationToken, ref response);
            if (info == null)
            {
                return;
            }
            if (DownloadApplication(info, request, intermediateResponseFunction, cancellationToken, ref response, false))
            {
                response.Progress = 100;
                response.CurrentStatus = ProgressStatus.InstallerDownloaded;
                response.ResultStatus = DoDownloadAndInstallResultStatus.DownloadSuccess;
            }
            if (!string.IsNullOrEmpty(request.MoveTo))
            {
                // The target directory is created first so File.Move has a parent folder.
                string dir = System.IO.Path.GetDirectoryName(request.MoveTo);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                string commonDownloadFolder = System.IO.Path.Combine(Constants.GeneralDownloadFolder, info.AppID);
                // The file name follows the same rule as the download: InstallerName, or Name plus
                // ".exe" when InstallerName is null.
                string filename = System.IO.Path.Combine(commonDownloadFolder, info.InstallerName ?? (info.Name + ".exe"));
                string destFilename = request.MoveTo;
                if (File.Exists(filename))
                {
                    // An existing destination is not overwritten: the freshly downloaded source is
                    // deleted instead, and the Comment records it.
                    if (File.Exists(destFilename))
                    {
                        File.Delete(filename);
                        response.Comment = "File " + filename + " exists.";
                        LogUtil.Logger.Warn("File " + filename + " exists.");
                        return;
                    }
                    else
                    {
                        File.Move(filename, destFilename);
                        response.Comment = "File " + filename + " moved to " + destFilename;
                        LogUtil.Logger.Info("File " + filename + " moved to " + destFilename);
                    }
                }
                else
                {
                    response.Comment = filename + " did not exist.";
                    LogUtil.Logger.Info(filename + " did not exist.");
                }
            }
        }

        /// <summary>
        /// Builds the same Response wrapper as the final reply, with Progress capped at 100. For
        /// example, 104.5 is sent as 100.
        /// </summary>
        private Response GetProgressInformation(string appID, ProgressStatus status, double pertentage, bool isComplete)
        {
            var output = new DownloadAndInstallAppComponentResponse()
            {
                Progress = pertentage > 100 ? 100 : pertentage,
                AppID = appID,
                CurrentStatus = status,
            };
            var responsePayload = output.ToJson();

            return new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = responsePayload,
                Type = ResponseType.HorizonContract,
            };
        }

        /// <summary>
        /// Returns null without touching response when the AppID is not a GUID or the combined path
        /// leaves the root. A cached file is accepted only when it passes XMLFileValidator.
        /// Download, load or deserialize failures that throw set DescriptionFileWrongContent.
        /// </summary>
        private Telrevex.DataTypes.AppInformation GetAppInformation(DownloadAndInstallAppComponentRequest request, Action<Response> intermediateResponseFunction, bool useCachedFile, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            Telrevex.DataTypes.AppInformation info = null;

            Guid result;
            // A parsed GUID string contains no path separators, so the AppID cannot add folders to
            // the Path.Combine below.
            if (!Guid.TryParse(request.AppID, out result))
            {
                return null;
            }
            try
            {
                string xmlStr = string.Empty;
                string xmlPath = System.IO.Path.Combine(Constants.GeneralDownloadFolder, request.AppID, request.AppID + ".xml");
                if (!xmlPath.StartsWith(Constants.GeneralDownloadFolder))
                {
                    return null;
                }
                if (useCachedFile && File.Exists(xmlPath))
                {
                    string cacheStr = File.ReadAllText(xmlPath, Encoding.UTF8);
                    XMLFileValidator xmlFileValidator = new XMLFileValidator();
                    // PreserveWhitespace keeps whitespace nodes, so the document given to the
                    // validator keeps the file's exact layout. A null XmlResolver stops LoadXml
                    // from fetching external content.
                    XmlDocument xdoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                    xdoc.LoadXml(cacheStr);
                    if (xmlFileValidator.GetTrustStatus(xdoc) == TrustStatus.Trusted)
                    {
                        xmlStr = cacheStr;
                    }
                }
                else
                {
                    xmlStr = DownloadApplicationDescription(request.AppID, intermediateResponseFunction, token, ref response);
                }

                if (string.IsNullOrEmpty(xmlStr))
                {
                    LogUtil.Logger.Warn("Error getting " + request.AppID + ".xml");
                    return null;
                }

                XmlSerializer serializer = new XmlSerializer(typeof(Telrevex.DataTypes.AppInformation));
                using (TextReader textReader = new StringReader(xmlStr))
                {
                    using (XmlTextReader reader = new XmlTextReader(textReader)
                    {
                        Namespaces = false,
                        DtdProcessing = DtdProcessing.Ignore,
                        WhitespaceHandling = WhitespaceHandling.None,
                        Normalization = true,
                        XmlResolver = null,
                        EntityHandling = EntityHandling.ExpandCharEntities
                    })
                    {
                        info = (Telrevex.DataTypes.AppInformation)serializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Can not serialize the " + request.AppID + ".xml");
                response.ResultStatus = DoDownloadAndInstallResultStatus.DescriptionFileWrongContent;
            }
            return info;
        }

        /// <summary>
        /// Downloads the descriptor, but caps the wait at 15000 ms (15 s) only when a validated
        /// cached copy exists to fall back on. With no usable cache it waits as long as the
        /// caller's token allows. If the download yields nothing, it reads whatever file is at
        /// xmlPath. Parse failures set DescriptionFileWrongContent and return null.
        /// </summary>
        private Telrevex.DataTypes.AppInformation GetAppInformationWithTimeOut(DownloadAndInstallAppComponentRequest request, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            Telrevex.DataTypes.AppInformation info = null;
            try
            {
                string xmlStr = string.Empty;
                string commonDownloadFolder = Constants.GeneralDownloadFolder;
                string xmlPath = Path.Combine(commonDownloadFolder, request.AppID, request.AppID + ".xml");
                CancellationTokenSource timeoutSource;

                // The linked source fires when either the caller's token or the 15 s timer fires,
                // and CancelAfter affects only this linked source, never the caller's. Disposing
                // it at the end of the using block also detaches it from the caller's token.
                using (timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(new[] { token }))
                {
                    if (File.Exists(xmlPath))
                    {
                        TrustStatus result = new XMLFileValidator().GetTrustStatus(xmlPath);
                        if (result == TrustStatus.Trusted)
                        {
                            timeoutSource.CancelAfter(15000);
                        }
                    }
                    // A null callback means this descriptor fetch sends no progress updates.
                    xmlStr = DownloadApplicationDescription(request.AppID, null, timeoutSource.Token, ref response);

                    if (string.IsNullOrEmpty(xmlStr))
                    {
                        // IsCancellationRequested only tells the log apart: a time-out or caller
                        // cancel versus a plain failure. Both then try the local file.
                        if (timeoutSource.IsCancellationRequested)
                        {
                            LogUtil.Logger.Warn("Downloading " + request.AppID + ".xml time out. Try using local cache.");
                        }
                        else
                        {
                            LogUtil.Logger.Warn("Downloading " + request.AppID + ".xml failed. Try using local cache.");
                        }
                        if (File.Exists(xmlPath))
                        {
                            xmlStr = File.ReadAllText(xmlPath, Encoding.UTF8);
                        }
                    }

                    if (string.IsNullOrEmpty(xmlStr))
                    {
                        LogUtil.Logger.Warn("Error getting " + request.AppID + ".xml");
                        return null;
                    }
                    XmlSerializer serializer = new XmlSerializer(typeof(Telrevex.DataTypes.AppInformation));
                    using (TextReader textReader = new StringReader(xmlStr))
                    {
                        using (XmlTextReader reader = new XmlTextReader(textReader)
                        {
                            Namespaces = false,
                            DtdProcessing = DtdProcessing.Ignore,
                            WhitespaceHandling = WhitespaceHandling.None,
                            Normalization = true,
                            XmlResolver = null,
                            EntityHandling = EntityHandling.ExpandCharEntities
                        })
                        {
                            info = (Telrevex.DataTypes.AppInformation)serializer.Deserialize(reader);
                        }
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Can not serialize the " + request.AppID + ".xml");
                response.ResultStatus = DoDownloadAndInstallResultStatus.DescriptionFileWrongContent;
            }
            return info;
        }

        /// <summary>
        /// Turns a phase into a fixed percentage. Catalog and descriptor phases map to 2, 4, 6 and
        /// 8. InstallerDownloaded maps to 100 for DownloadOnly and to 80 otherwise,
        /// RunningInstaller to 85, InstallerExited to 100. DownloadingInstaller and Cancelled keep
        /// the value passed in, and unknown phases map to 0. Returns true whenever a callback
        /// exists, even if the callback was cancelled.
        /// </summary>
        private bool ReportProgress(DownloadAndInstallAppComponentRequest request,
                                    ProgressStatus status,
                                    double percentage,
                                    Action<Response> intermediateResponseFunction)
        {
            bool reported = false;
            double progress = percentage;
            bool isComplete = false;

            switch (status)
            {
                case ProgressStatus.DownloadingCatalog:
                    {
                        progress = 2;
                        break;
                    }
                case ProgressStatus.CatalogDownloaded:
                    {
                        progress = 4;
                        break;
                    }
                case ProgressStatus.DownloadingApplicationDescription:
                    {
                        progress = 6;
                        break;
                    }
                case ProgressStatus.ApplicationDescriptionDownloaded:
                    {
                        progress = 8;
                        break;
                    }
                case ProgressStatus.DownloadingInstaller:
                    {
                        break;
                    }
                case ProgressStatus.InstallerDownloaded:
                    {
                        // Only DownloadOnly treats the download as the end of the job, so other
                        // actions leave headroom for the 85 and 100 install steps.
                        progress = request.Action == ActionType.DownloadOnly ? 100 : 80;
                        isComplete = request.Action == ActionType.DownloadOnly;
                        break;
                    }
                case ProgressStatus.RunningInstaller:
                    {
                        progress = 85;
                        break;
                    }
                case ProgressStatus.InstallerExited:
                    {
                        isComplete = true;
                        progress = 100;
                        break;
                    }
                case ProgressStatus.Cancelled:
                    {
                        isComplete = true;
                        break;
                    }
                default:
                    {
                        progress = 0;
                        break;
                    }
            }
            LogUtil.Logger.Info($"{request?.AppID}:{status},{progress},{isComplete}");
            var response = GetProgressInformation(request?.AppID, status, progress, isComplete);
            if (intermediateResponseFunction != null)
            {
                try
                {
                    lock (intermediateResponseLock)
                    {
                        // The response is stored under the lock, but the callback runs outside it.
                        // A slow callback therefore does not stop GetCurrentStatus from taking the
                        // lock in its polling loop.
                        intermediateResponse = response;
                    }
                    intermediateResponseFunction(response);
                }
                catch (OperationCanceledException)
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Cannot report progress, operation is canceled.");
                }
                reported = true;
            }
            return reported;
        }

        /// <summary>
        /// Downloads the installer described by info. It resolves the URL, refuses while the
        /// registry shows Installing, and marks Downloading. It maps progress, downloads in
        /// parallel, and checks the file the same way InstallApplicationOnly does. A CAB is
        /// expanded. A failure triggers the one-time retry for apps in the FRE list. The finally
        /// always clears the registry mark.
        /// </summary>
        private bool DownloadApplication(Telrevex.DataTypes.AppInformation info,
                                         DownloadAndInstallAppComponentRequest request,
                                         Action<Response> intermediateResponseFunction,
                                         CancellationToken cancellationToken,
                                         ref DownloadAndInstallAppComponentResponse response,
                                         bool isRetry = false)
        {
            bool result = false;
            // The state is read before this call marks Downloading. Only an Installing mark blocks
            // below, so an earlier Downloading mark from another request does not.
            GenericDownloadAndInstallStatus oldState = GetApplicationDownloadOrInstallState(info.AppID);
            string url = GetApplcationDownloadUrl(info, request, cancellationToken, ref response);
            // Reported before the URL is checked, so callers see 8% even when URL resolution then
            // fails.
            ReportProgress(request, ProgressStatus.ApplicationDescriptionDownloaded, 0, intermediateResponseFunction);
            if (string.IsNullOrEmpty(url))
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.InstallerUrlInvalid;
                LogUtil.Logger.Warn("Can not get the download url.");
                HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.FailedDownload, "Installer Url is invalid");
                return false;
            }
            else
            {
                LogUtil.Logger.Info("Installer's url: " + url);
            }

            DownloadManager manager = new DownloadManager();

            if (oldState == GenericDownloadAndInstallStatus.Installing)
            {
                LogUtil.Logger.Warn("The " + info.InstallerName + " is installing.");
                response.ResultStatus = DoDownloadAndInstallResultStatus.InstallerRunning;
                HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.FailedDownload, "Installer is installing");
                return false;
            }
            else
            {
                LogUtil.Logger.Info("Downloading: " + url);
            }

            try
            {
                // validate the url
                Uri uri = new Uri(url);

                string installerName = info.InstallerName;
                // For CAB delivery the file is downloaded under CabFileName and later expanded to
                // InstallerName in the same folder.
                if (info.Location.IsCab && !string.IsNullOrEmpty(info.Location.CabFileName))
                {
                    installerName = info.Location.CabFileName;
                }
                string commonDownloadFolder = Path.Combine(Constants.GeneralDownloadFolder, info.AppID);
                string dest = Path.Combine(commonDownloadFolder, installerName ?? (info.Name + ".exe"));

                MarkState(info.AppID, GenericDownloadAndInstallStatus.Downloading);
                HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.DownloadStarted);
                Progress<double> progress = new Progress<double>();
                // Maps download progress into this request's band. With weight 0.9 (DownloadOnly),
                // 0–100 becomes 10–100; otherwise 0.7 gives 10–80, which ends where
                // InstallerDownloaded reports 80. For example, a reported 50 becomes 55 for
                // DownloadOnly and 45 for DownloadAndInstall.
                progress.ProgressChanged += (object sender, double value) =>
                {
                        //varies according to the action type
                        double weight = request.Action == ActionType.DownloadOnly ? 0.9 : 0.7;
                    value = (value * weight) + 10;
                    ReportProgress(request, ProgressStatus.DownloadingInstaller, value, intermediateResponseFunction);
                };
                // Progress<double> raises ProgressChanged on the captured synchronization context
                // or the thread pool, so progress reports may arrive on another thread than this
                // one.
                result = manager.DownloadFileParallel(url, dest, progress, cancellationToken);
                if (result && File.Exists(dest))
                {
                    LogUtil.Logger.Info("Downloaded: " + Path.GetFileName(dest));

                    bool fileTrusted = false;
                    bool preferMicrosoftTrust = false;
                    
                    if(true == ValidationTool.GetTrustStatus(dest, ref preferMicrosoftTrust))
                    {
                        fileTrusted = ValidationTool.VerifyCheckSum(info, dest, true);
                    }
                    else if(true == preferMicrosoftTrust)
                    {
                        fileTrusted = ValidationTool.VerifyCheckSum(info, dest, false);
                    }

                    if (false == fileTrusted)
                    {
                        LogUtil.Logger.Warn("The " + dest + " is not trusted.");
                        File.Delete(dest);
                        result = false;
                        response.ResultStatus = DoDownloadAndInstallResultStatus.InstallerNotTrusted;
                        HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.FailedDownload, "Installer is not trusted");
                    }

                    LogUtil.Logger.Info("Installer downloaded: " + dest);

                    if (info.Location.IsCab)
                    {
                        LogUtil.Logger.Info("Installer is cab format, need extract");
                        // expand.exe writes the extracted file to the InstallerName path. The CAB
                        // is then deleted whether or not extraction produced a file.
                        string des = Path.Combine(commonDownloadFolder, info.InstallerName ?? (info.Name + ".exe"));

                        string powerShellFullName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\expand.exe");
                        string arguments = " " + dest + " " + des;
                        new Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher().LaunchProcess(powerShellFullName, arguments, false).WaitForExit();

                        // Extraction is judged only by the expected file existing afterwards; a
                        // missing file is reported with the InstallerNotTrusted status.
                        if (!File.Exists(des))
                        {
                            result = false;
                            response.ResultStatus = DoDownloadAndInstallResultStatus.InstallerNotTrusted; // use most matching exit code
                            HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.FailedDownload, "Installer is not trusted");
                        }

                        File.Delete(dest);
                    }
                    else
                    {
                        // Only the non-CAB branch reports InstallerDownloaded and sets
                        // CurrentStatus.
                        ReportProgress(request, ProgressStatus.InstallerDownloaded, 0, intermediateResponseFunction);
                        response.CurrentStatus = ProgressStatus.InstallerDownloaded;
                    }

                    // The nested retry call passes isRetry true, so this generic success metric is
                    // skipped and HandleRetryDownloadAfterFirstError sends SuccessRetryDownload
                    // instead.
                    if (!isRetry)
                    {
                        HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.SuccessDownload);
                    }
                }
                else
                {
                    LogUtil.Logger.Warn("Failed downloading: " + url + ".");
                    response.ResultStatus = DoDownloadAndInstallResultStatus.InstallerNotDownloaded;
                    HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.FailedDownload);

                    // Only apps in the FRE list get the single retry. Resetting FirstRetry
                    // afterwards re-arms it for the next top-level download on this instance.
                    if (ShouldRetryFREAppDownloadOnce(info.AppID) == true)
                    {
                        result = HandleRetryDownloadAfterFirstError(info, request, intermediateResponseFunction, cancellationToken, ref response, url);
                        FirstRetry = true;
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Error downloading the " + info.InstallerName);
                response.ResultStatus = DoDownloadAndInstallResultStatus.UnknownException;
                result = false;

                if (ShouldRetryFREAppDownloadOnce(info.AppID) == true)
                {
                    result = HandleRetryDownloadAfterFirstError(info, request, intermediateResponseFunction, cancellationToken, ref response, url);
                    FirstRetry = true;
                }
            }
            finally
            {
                // MarkState with Idle deletes the registry value. During a retry the nested call's
                // finally clears it first, and this one then tries to delete it again.
                MarkState(info.AppID, GenericDownloadAndInstallStatus.Idle);
            }
            return result;
        }

        /// <summary>
        /// Reads the value named appID and parses it as the enum name MarkState wrote. For example,
        /// "Installing" gives Installing. A missing key, a missing value (GetValue returns null,
        /// TryParse fails), an unparsable string or an exception all give Idle.
        /// </summary>
        private static GenericDownloadAndInstallStatus GetApplicationDownloadOrInstallState(string appID)
        {
            GenericDownloadAndInstallStatus status = GenericDownloadAndInstallStatus.Idle;
            try
            {
                RegistryKey installPathRg = null;
                if (System.Environment.Is64BitOperatingSystem)
                {
                    installPathRg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", true);
                    if (installPathRg == null)
                    {
                        // Unlike the other registry methods, this fallback opens rather than
                        // creates, so a missing key leaves installPathRg null and the method
                        // returns Idle.
                        installPathRg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }
                else
                {
                    installPathRg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", true);
                    if (installPathRg == null)
                    {
                        installPathRg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }

                if (installPathRg != null)
                {
                    if (!Enum.TryParse(installPathRg.GetValue(appID)?.ToString(), out status))
                    {
                        status = GenericDownloadAndInstallStatus.Idle;
                    }
                }
                else
                {
                    status = GenericDownloadAndInstallStatus.Idle;
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Cannot read state of " + appID);
            }

            return status;
        }

        /// <summary>
        /// Records an app's state in HKLM so that other requests and processes can see it. Non-Idle
        /// states are stored as the enum name, and Idle deletes the value.
        /// RegistryKey.DeleteValue(string) throws when the value does not exist, so marking Idle
        /// twice lands in the catch and only logs.
        /// </summary>
        private void MarkState(string appID, GenericDownloadAndInstallStatus state)
        {
            LogUtil.Logger.Info($"Mark state: {appID}:{state}");

            try
            {
                RegistryKey installPathRg = null;
                if (System.Environment.Is64BitOperatingSystem)
                {
                    installPathRg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", true);
                    if (installPathRg == null)
                    {
                        installPathRg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\WOW6432Node\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }
                else
                {
                    installPathRg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", true);
                    if (installPathRg == null)
                    {
                        installPathRg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }

                if (installPathRg != null)
                {
                    if (state != GenericDownloadAndInstallStatus.Idle)
                    {
                        installPathRg.SetValue(appID, state.ToString(), RegistryValueKind.String);
                    }
                    else
                    {
                        installPathRg.DeleteValue(appID);
                    }
                }
                else
                {
                    throw new Exception("Cannot get or create the RegistryKey: SOFTWARE\\Evritra\\ImController\\PluginData\\EvritraSystemUpdatePlugin+'\\'+" + appID);
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Cannot write state of " + appID);
            }
        }

        /// <summary>
        /// Returns the descriptor XML text only when it downloaded and passed XMLFileValidator; an
        /// untrusted file is deleted from disk. An empty return means no catalog entry or URL, a
        /// failed download, a failed validation, or an exception. In the last case ResultStatus
        /// keeps whatever an earlier step set.
        /// </summary>
        private string DownloadApplicationDescription(string appID, Action<Response> intermediateResponseFunction, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            // Download application descriptor
            string result = string.Empty;
            // Getting the URL also refreshes the catalog, so every descriptor download triggers a
            // catalog download first.
            string url = GetDescriptionFileUrl(appID, token, ref response);

            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }

            //download and trust the file

            try
            {
                // validate the url
                Uri uri = new Uri(url);

                DownloadManager manager = new DownloadManager();

                string commonDownloadFolder = Path.Combine(Constants.GeneralDownloadFolder, appID);
                if (!Directory.Exists(commonDownloadFolder))
                {
                    var dirInfo = Directory.CreateDirectory(commonDownloadFolder);
                    if (dirInfo == null)
                    {
                        throw new Exception("Cannot create the " + commonDownloadFolder);
                    }
                }

                // The download target is the same path GetAppInformationFromLocal and
                // GetAppInformationWithTimeOut read, so a successful fetch also refreshes the
                // local cache.
                string dest = Path.Combine(Constants.GeneralDownloadFolder, appID, appID + ".xml");

                if (manager.DownloadFileParallel(url, dest, null, token))
                {
                    LogUtil.Logger.Info("Downloaded: The " + Path.GetFileName(dest) + ".");
                    string xmlStr = File.ReadAllText(dest, Encoding.UTF8);
                    XMLFileValidator xmlFileValidator = new XMLFileValidator();
                    XmlDocument xdoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                    xdoc.LoadXml(xmlStr);
                    TrustStatus result1 = xmlFileValidator.GetTrustStatus(xdoc);
                    if (result1 == TrustStatus.Trusted)
                    {
                        result = xmlStr;
                        LogUtil.Logger.Info("Trusted: " + Path.GetFileName(dest) + ".");
                    }
                    else
                    {
                        response.ResultStatus = DoDownloadAndInstallResultStatus.DescriptionFileNotTrusted;
                        LogUtil.Logger.Warn($"File not trusted:{result1}" + " - " + Path.GetFileName(dest) + ".");
                        File.Delete(dest);
                    }
                }
                else
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.DescriptionFileNotDownloaded;
                    LogUtil.Logger.Warn("Can not download " + Path.GetFileName(dest) + ".");
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Error getting the description of application.");
            }
            return result;
        }

        /// <summary>
        /// Refreshes the catalog, then reads whatever ApplicationList.xml is on disk, fresh or left
        /// from an earlier run. It validates the file again before deserializing and returns the
        /// DescriptionFileLocation of the entry whose ID equals appID. The == comparison is
        /// case-sensitive: a lower-case AppID against an upper-case catalog ID finds nothing and
        /// sets RequestedApplicationNotContainedInCatalog.
        /// </summary>
        private string GetDescriptionFileUrl(string appID, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            string result = string.Empty;

            string catalogFolder = Constants.GeneralDownloadFolder;

            string catalog = "ApplicationList.xml";
            string catalogPath = Path.Combine(catalogFolder, catalog);
            // Any exception here, for example a malformed catalog URL, is not caught in this
            // method and reaches the try in DownloadApplicationDescription, which returns an empty
            // string.
            DownloadApplicationCatalogFile(token, ref response);
            if (!File.Exists(catalogPath))
            {
                LogUtil.Logger.Fatal("Catalog file does not exists.");
                return string.Empty;
            }

            ApplicationList list = null;
            XmlSerializer serializer = new XmlSerializer(typeof(ApplicationList));

            try
            {
                string xmlStr = File.ReadAllText(catalogPath);
                XMLFileValidator xmlFileValidator = new XMLFileValidator();
                XmlDocument xdoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                xdoc.LoadXml(xmlStr);
                TrustStatus result1 = xmlFileValidator.GetTrustStatus(xdoc);
                if (result1 == TrustStatus.Trusted)
                {
                    LogUtil.Logger.Info($"File trusted: {catalogPath} - {result1}");
                    // Deserializes from the same XmlDocument that was validated rather than
                    // re-reading the file, so the parsed list comes from the text that was
                    // checked.
                    using (TextReader textReader = new StringReader(xdoc.OuterXml))
                    {
                        list = (ApplicationList)serializer.Deserialize(textReader);
                    }
                }
                else
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.CatalogFileNotTrusted;
                    LogUtil.Logger.Warn($"File not trusted: {catalogPath} - {result1}");
                    return string.Empty;
                }
            }
            catch
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.CatalogFileWrongContent;
                return string.Empty;
            }

            result = list?.Applications?.Find(x => x.ID == appID)?.DescriptionFileLocation;
            if (string.IsNullOrEmpty(result))
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.RequestedApplicationNotContainedInCatalog;
            }
            return result;
        }

        /// <summary>
        /// Downloads the catalog over the existing file unless another handle holds it open. The
        /// server URL comes from EnvironmentManager, with a built-in default when that is null. A
        /// downloaded catalog that fails validation is deleted, so GetDescriptionFileUrl then finds
        /// no file and returns empty.
        /// </summary>
        private void DownloadApplicationCatalogFile(CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            string commonDownloadFolder = Constants.GeneralDownloadFolder;

            string catalog = "ApplicationList.xml";
            string catalogPath = Path.Combine(commonDownloadFolder, catalog);
            string catalogServerUrl = EnvironmentManager.Instance.ApplicationListURL ?? "https://filedownload.example/apps/ApplicationList.xml";
            // validate the url
            Uri uri = new Uri(catalogServerUrl);

            DownloadManager manager = new DownloadManager();

            // If another request is still writing or reading the catalog, the refresh is skipped
            // and the existing local copy is used.
            if (File.Exists(catalogPath) && IsFileLocked(new FileInfo(catalogPath)))
            {
                LogUtil.Logger.Warn($"{catalogPath} is processed by other thread, will use the local catalog file.");
                return;
            }

            if (manager.DownloadFileParallel(catalogServerUrl, catalogPath, null, token))
            {
                LogUtil.Logger.Info("Downloaded: " + catalogServerUrl);
                TrustStatus result1 = new XMLFileValidator().GetTrustStatus(catalogPath);
                if (result1 == TrustStatus.Trusted)
                {
                    LogUtil.Logger.Info($"File trusted: {catalogPath} - {result1}");
                }
                else
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.CatalogFileNotTrusted;
                    LogUtil.Logger.Warn($"File not trusted: {catalogPath} - {result1}");
                    File.Delete(catalogPath);
                }
            }
            else
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.CatalogFileNotDownloaded;
                LogUtil.Logger.Error(catalogServerUrl + " can not be downloaded.");
            }
        }

        /// <summary>
        /// Opens the file for reading with FileShare.None; any IOException, including another open
        /// handle, counts as locked. Other exception types, such as UnauthorizedAccessException,
        /// are not caught here and propagate to the caller.
        /// </summary>
        private bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;
            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                stream?.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// A Fixed URL is returned trimmed. A Dynamic URL is obtained from the helper DLL. Any
        /// other UrlType returns empty, which DownloadApplication reports as InstallerUrlInvalid.
        /// </summary>
        private string GetApplcationDownloadUrl(Telrevex.DataTypes.AppInformation info,
                                                DownloadAndInstallAppComponentRequest request,
                                                CancellationToken token,
                                                ref DownloadAndInstallAppComponentResponse response)
        {
            string result = string.Empty;

            if (info.Location.UrlType == Telrevex.DataTypes.UrlType.Dynamic)
            {
                result = GetDynamicUrl(info, request.PrerequisiteText, token, ref response);
            }
            else if (info.Location.UrlType == Telrevex.DataTypes.UrlType.Fixed)
            {
                result = info.Location.Url.Trim();
            }

            return result;
        }

        /// <summary>
        /// Gets the installer URL from a helper DLL. The DLL is downloaded to AppID.dll only when
        /// no file is there yet, so a copy left from an earlier request is reused. After a
        /// FileValidator check, the assembly is loaded and scanned for the first class with a
        /// public method named GetDownloadUrl. That class is created with its parameterless
        /// constructor, and the method is called with the prerequisite text. Any failure leaves the
        /// result empty.
        /// </summary>
        private string GetDynamicUrl(Telrevex.DataTypes.AppInformation info, string prerequisite, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            string result = string.Empty;
            string url = info.Location.Url.Trim();
            LogUtil.Logger.Info("Using dynamic url: " + url);
            DownloadManager manager = new DownloadManager();

            string dest = Path.Combine(Constants.GeneralDownloadFolder, info.AppID, info.AppID + ".dll");
            bool dllDownloaded = false;
            try
            {
                // validate the url
                Uri uri = new Uri(url);

                // A download failure here only sets HelperDLLNotDownloaded; the second block still
                // runs and finds no file.
                if (!File.Exists(dest))
                {
                    dllDownloaded = manager.DownloadFileParallel(url, dest, null, token);
                    if (!dllDownloaded)
                    {
                        response.ResultStatus = DoDownloadAndInstallResultStatus.HelperDLLNotDownloaded;
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Error downloading the file " + Path.GetFileName(dest) + ".");
                response.ResultStatus = DoDownloadAndInstallResultStatus.HelperDLLNotDownloaded;
            }

            try
            {
                if (dllDownloaded || File.Exists(dest))
                {
                    LogUtil.Logger.Info("Downloaded: " + Path.GetFileName(dest));
                    TrustStatus result1 = FileValidator.GetTrustStatus(dest);
                    if (result1 == TrustStatus.Trusted)
                    {
                        LogUtil.Logger.Info("File trusted: " + Path.GetFileName(dest));
                        Assembly asm = Assembly.LoadFile(dest);
                        LogUtil.Logger.Info(Path.GetFileName(dest) + " loaded.");
                        foreach (Type type in asm.GetTypes())
                        {
                            foreach (var member in type.GetMethods())
                            {
                                if (member.Name == "GetDownloadUrl" && type.IsClass)
                                {
                                    LogUtil.Logger.Info("Method GetDownloadUrl found.");
                                    object dynObj = Activator.CreateInstance(type);
                                    // The method is invoked with a single argument, so the
                                    // matching method must take one parameter compatible with
                                    // string. A null return makes ToString throw, which the catch
                                    // reports as HelperDLLInvokedException.
                                    result = member.Invoke(dynObj, new object[] { prerequisite }).ToString();
                                    LogUtil.Logger.Info("The installer's url is " + result);
                                    return result;
                                }
                            }
                        }
                    }
                    else
                    {
                        response.ResultStatus = DoDownloadAndInstallResultStatus.HelperDLLNotTrusted;
                        LogUtil.Logger.Warn($"File not trusted: {result1}" + " - " + Path.GetFileName(dest) + ".");
                    }
                }
                else
                {
                    LogUtil.Logger.Warn(Path.GetFileName(dest) + " can not be downloaded or does not exist.");
                }
            }
            catch (Exception)
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.HelperDLLInvokedException;
                LogUtil.Logger.Error("Error downloading or loading the file " + Path.GetFileName(dest) + ".");
            }
            return result;
        }

        /// <summary>
        /// Runs the installer in the user session. An MSI goes through msiexec /i with the
        /// descriptor's parameters. An MSIX goes through InstallUWP, and the result is 0 or -1
        /// depending on DetectInstall. Anything else runs directly with the parameter string. The
        /// launcher's return value becomes rc.
        /// </summary>
        private int LaunchProcessAsUser(Telrevex.DataTypes.AppInformation info, bool visible)
        {
            //LaunchUserProcess
            string commonDownloadFolder = Constants.GeneralDownloadFolder;
            string appname = Path.Combine(commonDownloadFolder, info.AppID, info.InstallerName);
            LogUtil.Logger.Info("appname: " + appname + " " + info.Install.CmdParameter.Content);
            if (IsMSIInstaller(appname))
            {
                string powerShellFullName = Path.Combine(System.Environment.SystemDirectory, "msiexec.exe");
                string arguments = "/i " + appname + " " + info.Install.CmdParameter.Content;
                LogUtil.Logger.Info("Command: " + powerShellFullName + " " + arguments);
                return Tvsu.Util.ProcessLauncher.LaunchUserProcess(powerShellFullName, arguments, null, visible, false);
            }
            else if (IsMSIXInstaller(appname))
            {
                InstallUWP(appname);
                if (!ValidationTool.DetectInstall(info.DetectInstall))
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                LogUtil.Logger.Info("Command: " + appname + " " + info.Install.CmdParameter.Content);
                return Tvsu.Util.ProcessLauncher.LaunchUserProcess(appname, info.Install.CmdParameter.Content, null, visible, false);
            }
        }

        /// <summary>
        /// Requests elevation by having PowerShell run Start-Process -Verb runas -Wait -PassThru
        /// and exit with the child's ExitCode, so PowerShell's exit code equals the installer's.
        /// The script is passed Base64-encoded, and each path or argument string is wrapped by
        /// QuotePowerShellString. An empty parameter string drops -ArgumentList entirely.
        /// </summary>
        private int LaunchProcessAsAdmin(Telrevex.DataTypes.AppInformation info, bool visible)
        {
            //LaunchProcessAsAdmin
            string commonDownloadFolder = Constants.GeneralDownloadFolder;
            string appname = Path.Combine(commonDownloadFolder, info.AppID, info.InstallerName);
            string ps = "system32\\WindowsPowerShell\\v1.0\\powershell.exe";
            string powerShellFullName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), ps);
            string encodedCommandPrefix = "-EncodedCommand";
            string executionPolicyParam = "-ExecutionPolicy Bypass";
            string cmdLog = string.Empty;
            string cmdEncoded = string.Empty;
            string combinedCmd = string.Empty;
            int runResutls = 0;
            if (IsMSIInstaller(appname))
            {
                string msiexec = Path.Combine(System.Environment.SystemDirectory, "msiexec.exe");
                string arguments = "/i " + appname + " " + info.Install.CmdParameter.Content;
                // For an MSI, the whole "/i path parameters" string is passed as one quoted
                // -ArgumentList value, which msiexec then splits itself.
                cmdLog = "exit (Start-Process -PassThru -Wait -FilePath " + QuotePowerShellString(msiexec) + " -ArgumentList " + QuotePowerShellString(arguments) + " -Verb runas).ExitCode";
                cmdEncoded = System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(cmdLog));
                combinedCmd = encodedCommandPrefix + " " + cmdEncoded + " " + executionPolicyParam;
                LogUtil.Logger.Info("Command: " + powerShellFullName + " " + encodedCommandPrefix + " " + cmdLog + " " + executionPolicyParam);
                LogUtil.Logger.Info("Encoded command: " + powerShellFullName + " " + combinedCmd);
                //Run the process
                runResutls = Tvsu.Util.ProcessLauncher.LaunchUserProcess(powerShellFullName, combinedCmd, null, visible, true);
            }
            else
            {
                string arguments = string.IsNullOrEmpty(info.Install.CmdParameter?.Content) ? string.Empty : "-ArgumentList " + QuotePowerShellString(info.Install.CmdParameter.Content);
                cmdLog = "exit (Start-Process -PassThru -Wait -FilePath " + QuotePowerShellString(appname) + " " + arguments + " -Verb runas).ExitCode";
                cmdEncoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(cmdLog));
                combinedCmd = encodedCommandPrefix + " " + cmdEncoded + " " + executionPolicyParam;
                LogUtil.Logger.Info("Command: " + powerShellFullName + " " + encodedCommandPrefix + " " + cmdLog + " " + executionPolicyParam);
                LogUtil.Logger.Info("Encoded command: " + powerShellFullName + " " + combinedCmd);
                //Run the process
                runResutls = Tvsu.Util.ProcessLauncher.LaunchUserProcess(powerShellFullName, combinedCmd, null, visible, true);
            }
            return runResutls;
        }

        /// <summary>
        /// Starts the installer from the system context in the user's session with the descriptor's
        /// parameters. wow64State and sid are required ref arguments whose returned values this
        /// method ignores.
        /// </summary>
        private int LaunchProcessAsSystem(Telrevex.DataTypes.AppInformation info, bool visible)
        {
            string commonDownloadFolder = Constants.GeneralDownloadFolder;
            string appname = Path.Combine(commonDownloadFolder, info.AppID, info.InstallerName);

            LogUtil.Logger.Info("appname: " + appname + " " + info.Install.CmdParameter.Content);
            bool wow64State = false;
            string sid = String.Empty;
            return Tvsu.Util.ProcessLauncher.LaunchSystemProcessInUserSession(appname, info.Install.CmdParameter.Content, null, visible, ref wow64State, ref sid, true);
        }

        private bool IsMSIInstaller(string filename)
        {
            // The extension is lower-cased before comparing, so "Setup.MSI" is treated as an MSI.
            // IsMSIXInstaller follows the same rule for ".msix".
            return Path.GetExtension(filename).ToLower() == ".msi";
        }

        private bool IsMSIXInstaller(string filename)
        {
            return Path.GetExtension(filename).ToLower() == ".msix";
        }

        /// <summary>
        /// This method handles the download retries and metrics submission after a first error.
        /// </summary>
        /// <param name="info">The AppInformation object</param>
        /// <param name="request">The DownloadAndInstallAppComponentRequest object</param>
        /// <param name="intermediateResponseFunction"></param>
        /// <param name="cancellationToken">A token for cancellation if exists</param>
        /// <param name="response">The DownloadAndInstallAppComponentResponse object </param>
        /// <param name="downloadUrl">The url of the file to download</param>
        /// <returns>A bool if the installer was downloaded sucessfully</returns>
        private bool HandleRetryDownloadAfterFirstError(Telrevex.DataTypes.AppInformation info,
                                                         DownloadAndInstallAppComponentRequest request,
                                                         Action<Response> intermediateResponseFunction,
                                                         CancellationToken cancellationToken,
                                                         ref DownloadAndInstallAppComponentResponse response,
                                                         string downloadUrl)
        {
            if (FirstRetry == true)
            {
                MetricEventFactory.ShouldSendDownloadAndInstallMetrics(info.AppID); // evaluate if we send metrics based on GUx and system languare before resending telemetry
                FirstRetry = false;
                LogUtil.Logger.Info("Retrying to download: " + downloadUrl + ".");
                
                HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.RetryingDownload);
                // isRetry true suppresses the generic SuccessDownload metric in the nested call.
                // If the nested call fails, its own retry check finds FirstRetry false and returns
                // false, so no third attempt starts.
                bool isDownloaded = DownloadApplication(info, request, intermediateResponseFunction, cancellationToken, ref response, true);
                if (isDownloaded == true)
                {
                    HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.SuccessRetryDownload);
                    LogUtil.Logger.Info("Download after retry was suceeded: " + downloadUrl + ".");
                    return isDownloaded;
                }
                else
                {
                    HandleDownloadAndInstallMetrics(info.AppID, info.Name, MetricResultStatus.FailedRetryDownload);
                    LogUtil.Logger.Info("Download after retry has failed: " + downloadUrl + ".");
                    return isDownloaded;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// This method hecks if the app should retry installation after first download fail attempt
        /// </summary>
        private bool ShouldRetryFREAppDownloadOnce(string appId)
        {
            if (appId == null)
            {
                return false;
            }

            // A null AppID never qualifies; otherwise membership in the FRE app list decides
            // whether one retry is allowed.
            return MetricEventFactory.GetFREAppList().Contains(appId);
        }

        private void HandleDownloadAndInstallMetrics(string appId, string name, MetricResultStatusItem metricStatus, string details = "")
        {
            // All download and install metrics pass through here and are dropped when
            // WillSendMetrics was false for this request. The item supplies both the code and the
            // message sent.
            if (WillSendMetrics)
            {
                NewMetricCollection.DownloadAndInstallApplication(MetricEventFactory.CreateDownloadAndInstallApplicationParams(metricStatus.Code, metricStatus.Message, appId, name, details));
            }
        }

        private void HandlePostInstallationOperations(Telrevex.DataTypes.AppInformation info)
        {
            // The only post-install step in this class runs just for the AppID equal to
            // FBMessengerAppID, after a successful install in DownloadAndInstallApplication.
            if (info.AppID == FBMessengerAppID)
            {
                LogUtil.Logger.Info("HandlePostInstallationOperations: FB Messenger was installed, creating telemetry file");
                WriteFBMessengerTelemetryFile();
            }
        }

        /// <summary>
        /// Writes a small marker file under the user's local application data folder only when it
        /// is not already there, and returns true only when the write succeeded and the file then
        /// exists. An existing file is left unchanged. A missing parent folder makes WriteAllText
        /// throw, which is caught, logged and returns false. The ImpersonateHelper is created
        /// before the folder lookup and disposed in finally on every path.
        /// </summary>
        private bool WriteFBMessengerTelemetryFile()
        {
            Telrevex.Util.Impersonate.ImpersonateHelper helper = new Telrevex.Util.Impersonate.ImpersonateHelper();
            try
            {
                string messengerPrefsFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Programs\Messenger\custom.data";
                if (!string.IsNullOrEmpty(messengerPrefsFile) && !File.Exists(messengerPrefsFile))
                {
                    LogUtil.Logger.Info("WriteFBMessengerTelemetryFile: Write telemetry file after FB Messenger installation.");
                    try
                    {
                        System.IO.File.WriteAllText(messengerPrefsFile, "{ preInstallSource: \"evritra\" }", System.Text.Encoding.UTF8);
                        if (System.IO.File.Exists(messengerPrefsFile))
                        {
                            LogUtil.Logger.Info("WriteFBMessengerTelemetryFile: Telemetry file for FB Messenger was created successfully!");
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Info($"WriteFBMessengerTelemetryFile: Error creating FB Messenger telemetry file. Exception: {e.Message}");
                    }
                }
            }
            finally
            {
                if (helper != null)
                {
                    helper.Dispose();
                }                
            }

            return false;            
        }

        /// <summary>
        /// A mutable pair of result status and exit code. Instances stored in appStatusDict are
        /// shared by reference, so changing a returned object changes the stored entry. The default
        /// RC, unchecked (int)0x80000000, equals int.MinValue, the value used elsewhere in this
        /// class to mean no exit code has been recorded.
        /// </summary>
        internal class ApplicationStatus
        {
            private DoDownloadAndInstallResultStatus _status;
            private int _rc = unchecked((int)0x80000000);
            public ApplicationStatus(DoDownloadAndInstallResultStatus status, int rc = unchecked((int)0x80000000))
            {
                _status = status;
                _rc = rc;
            }

            public int RC
            {
                get { return _rc; }
                set { _rc = value; }
            }

            public DoDownloadAndInstallResultStatus ResultStatus
            {
                get { return _status; }
                set { _status = value; }
            }
        }
    }
}
