/*
 * Answers system-update queries: how many critical updates are pending, past update history,
 * recent scan, install and schedule times, ignored updates, and free disk space. Each public
 * method builds a new response object and catches every exception itself. On failure it logs the
 * exception and returns that object only partly filled; only the critical-update count also sets a
 * Failure status. The methods read shared singletons (SuSdk, DataBase, UpdateHistoryRecorder,
 * PluginDataBase, UpateTaskListDataBase) and class fields such as _ScheduleTaskPath and
 * _IgnoredUpdatesXmlPath. Two static setters write the static flags _isDelayedRestartRunning and
 * _isRebootNeeded.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Nls;
using Tvsu.Sdk;
using Tvsu.Util;
using Tvsu.Util.Log;
using Evritra.Vantage.RpcClient;
using Telrevex.Util;
using System.ComponentModel.Composition;
using System.Xml.Serialization;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Telrevex.Util.Log;
using ConfigScheduledTask;
using Telrevex.Util.Enum;
using Telrevex.FileDownloader;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        #region Members

        /// <summary>
        /// Counts critical updates in one of two ways. A request whose RetrievalMethod is
        /// "ForceRefresh" runs a live scan through SystemUpdate_GetAvailableUpdates; any other
        /// request reads the SDK's cached status lists. In both ways a critical update counts only
        /// if its co-requisite packages do not pull in a non-critical one. The response carries the
        /// count as a string and the matching UpdateInformation entries.
        /// </summary>
        public async Task<CriticalUpdateNumberResponse> GetCriticalUpdateNumber(CriticalUpdateRequest requestXml)
        {
            CriticalUpdateNumberResponse objResponse = new CriticalUpdateNumberResponse();
            logger.Info(string.Format("GetCriticalUpdateNumber.\r\n"));
            try
            {
                // A null request returns at once with Status, count and list all unset, so the
                // caller sees no Success and no Failure.
                if (requestXml == null)
                {
                    return objResponse;
                }

                DataBase db = DataBase.Instance;
                SuSdk sdk = SuSdk.Instance;

                // Request.Language works only as a switch here; the language actually set comes
                // from GetCurrentUserLanguage, never from the request value.
                if (requestXml.Language != null)
                {
                    NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                }
                List<UpdateInformation> listCriticalUpdates = new List<UpdateInformation>();

                bool forceCheck = false;
                // The match is exact and case-sensitive; null or any other text takes the cached
                // path in the else branch.
                if (requestXml.RetrievalMethod != null && requestXml.RetrievalMethod == "ForceRefresh")
                {
                    forceCheck = true;
                }
                int numOfCriticalPickList = 0;
                if (forceCheck)
                {
                    logger.Info(string.Format("GetCriticalUpdateNumber,check for update.\r\n"));
                    // Before the live scan, the metric launch mode is set to the normal trigger's
                    // enum name.
                    MetricEventFactory.Constants.Trigger TriggerType = MetricEventFactory.Constants.Trigger.Event_Type_Normal;
                    MetricEventFactory.LaunchMode = TriggerType.ToString();
                    UpdateInformationRequest newUpdateInformationRequest = new UpdateInformationRequest();
                    // The scan always asks for "en", whatever language the caller sent.
                    newUpdateInformationRequest.Language = "en";
                    UpdateInformationResponse updateInformationResponse = await SystemUpdate_GetAvailableUpdates(newUpdateInformationRequest, null, ExecuteType.Internet_Executetype, true, true);

                    sdk.GetUpdatesByStatus(UpdateStatus.Installed);

                    if (updateInformationResponse.UpdateInfo != null && updateInformationResponse.UpdateInfo.Length > 0)
                    {

                        List<UpdateInformation> types = updateInformationResponse.UpdateInfo.ToList();
                        logger.Info(string.Format("GetCriticalUpdateNumber.cheachge\r"));
                        // Severity arrives here as a string, so it is compared with the Critical
                        // enum's name rather than with the enum value.
                        IEnumerable<UpdateInformation> listCritical = from e in types.ToList() where e.PackageSeverity == Telrevex.XmlPackageProcessor.SeverityType.Critical.ToString() select e;
                        if (listCritical != null && listCritical.Count() > 0)
                        {

                            foreach (UpdateInformation iupdate in listCritical)
                            {
                                bool paraCheck = true;

                                // CoreqPackageID holds comma-separated IDs. Each ID that also
                                // appears in the scan result must itself be Critical, and IDs
                                // absent from the result are ignored. Example: X is Critical with
                                // coreqs "A,B", A is Critical and B is not in the result, so X
                                // counts; if B were present as a non-critical package, X would be
                                // dropped.
                                if (!string.IsNullOrEmpty(iupdate.CoreqPackageID) && iupdate.CoreqPackageID != "")
                                {
                                    // The split pieces are compared exactly as split, so IDs are
                                    // matched without trimming or case folding.
                                    string[] corepIDStrArr = iupdate.CoreqPackageID.Split(',');
                                    for (var index = 0; index < corepIDStrArr.Length; index++)
                                    {
                                        var CoreqPID = corepIDStrArr[index];
                                        UpdateInformation corepackage = updateInformationResponse.UpdateInfo.FirstOrDefault(e => e.PackageID == CoreqPID);
                                        if (corepackage != null)
                                        {
                                            if (corepackage.PackageSeverity != Telrevex.XmlPackageProcessor.SeverityType.Critical.ToString())
                                            {
                                                paraCheck = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (paraCheck)
                                {
                                    numOfCriticalPickList++;
                                    listCriticalUpdates.Add(iupdate);
                                }
                            }
                        }

                    }

                    // Success needs either a non-null UpdateInfo (an empty array is enough) or a
                    // Status equal to the numeric NoUpdatesNeeded code as a string. Any other
                    // outcome leaves the response fields unset, with no Failure status.
                    if (updateInformationResponse.UpdateInfo != null || updateInformationResponse.Status == Convert.ToUInt32(Tvsu.Logic.ProgressThread.ResultStatus.NoUpdatesNeeded).ToString())
                    {
                        objResponse.Status = Result.Success.ToString();
                        objResponse.CriticalUpdateNumber = numOfCriticalPickList.ToString();
                        objResponse.UpdateInfo = listCriticalUpdates.ToArray();
                    }
                }
                else
                {
                    // The cached path does not touch the network; it works only on the update
                    // lists the SDK already holds.
                    logger.Info(string.Format("GetCriticalUpdateNumber,UseCachedValue.\r\n{0}", DateTime.Now));

                    // The Available list is used only in the emptiness test below that decides
                    // "NeverChecked".
                    Tvsu.Beans.Update[] successUpdates = sdk.GetUpdatesByStatus(UpdateStatus.Available);
                    // Updates in the Repaired state are the only candidates that get counted on
                    // this path.
                    Tvsu.Beans.Update[] bwUpdates = sdk.GetUpdatesByStatus(UpdateStatus.Repaired);

                    Tvsu.Coreq.CoreqProcessor coreqProcessor = new Tvsu.Coreq.CoreqProcessor();

                    // The Installed list serves two checks: it excludes critical updates that are
                    // already installed, and it exempts installed co-requisites from the severity
                    // rule.
                    Tvsu.Beans.Update[] arrayOfCriticalPickUpdate = sdk.GetUpdatesByStatus(UpdateStatus.Installed);

                    // bwUpdates is replaced by whatever DependPackageCheck returns before the
                    // emptiness test and the critical filter run.
                    bwUpdates = coreqProcessor.DependPackageCheck(bwUpdates);

                    // When both lists are empty the result is "NeverChecked" with count "0" and
                    // UpdateInfo left null, which differs from a Success with zero items.
                    if (successUpdates.Length == 0 && bwUpdates.Length == 0)
                    {
                        objResponse.Status = "NeverChecked";
                        objResponse.CriticalUpdateNumber = "0";
                        return objResponse;
                    }

                    // Here severity is compared as the enum value, because the SDK beans carry
                    // typed severity.
                    IEnumerable<Tvsu.Beans.Update> listCritical = from e in bwUpdates where e.Package.Severity.Type == Telrevex.XmlPackageProcessor.SeverityType.Critical select e;

                    if (listCritical != null && listCritical.Count() > 0)
                    {
                        foreach (Tvsu.Beans.Update updt in listCritical)
                        {
                            // Installed updates are matched by Package.Id, so a critical update
                            // that is already installed is skipped.
                            Tvsu.Beans.Update updateOfCritical = arrayOfCriticalPickUpdate.ToList().FirstOrDefault(e => e.Package.Id == updt.Package.Id);
                            if (updateOfCritical == null)
                            {
                                bool paraCheck = true;
                                // A co-requisite that is already installed passes whatever its
                                // severity. A co-requisite that is not installed must be Critical,
                                // otherwise the whole update is dropped; the first failing
                                // co-requisite ends the loop.
                                if (updt.Detector != null && updt.Detector.CoreqUpdates != null && updt.Detector.CoreqUpdates.Count() > 0)
                                {
                                    foreach (var item in updt.Detector.CoreqUpdates)
                                    {
                                        if (arrayOfCriticalPickUpdate.ToList().FirstOrDefault(e => e.Package.Id == item.Package.Id) == null)
                                        {
                                            if (item.Package.Severity.Type != Telrevex.XmlPackageProcessor.SeverityType.Critical)
                                            {
                                                paraCheck = false;
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (updateOfCritical == null)
                                {
                                    if (paraCheck)
                                    {
                                        numOfCriticalPickList++;
                                        UpdateInformation sysupdt = new UpdateInformation();
                                        sysupdt = setCriticalUpdateInfo(updt);
                                        listCriticalUpdates.Add(sysupdt);
                                    }
                                }
                            }
                        }
                    }

                    // Success is reported even when no critical update passes, giving count "0"
                    // and an empty array.
                    objResponse.Status = Result.Success.ToString();
                    objResponse.CriticalUpdateNumber = numOfCriticalPickList.ToString();
                    objResponse.UpdateInfo = listCriticalUpdates.ToArray();
                }
            }
            catch (Exception exception)
            {
                // The exception is logged at Info level together with the request. Only Status
                // becomes Failure; any count set before the throw stays as it was.
                logger.Info(string.Format("Exception while handling Get-CriticalUpdateNumber contract request.\r\n{0}\r\n exception info:{1}", requestXml, exception.ToString()));
                objResponse.Status = Result.Failure.ToString();
            }
            return objResponse;
        }      

        /// <summary>
        /// Maps an SDK update bean to the UpdateInformation contract shape used by the cached path
        /// of GetCriticalUpdateNumber. PackageID comes from the update's Id, not Package.Id.
        /// Co-requisite IDs are joined with commas, for example "A" and "B" give "A,B," and then
        /// "A,B". Optional parts (type, severity, reboot, readme) are copied only when present.
        /// </summary>
        private UpdateInformation setCriticalUpdateInfo(Tvsu.Beans.Update updt)
        {
            UpdateInformation sysupdt = new UpdateInformation();
            sysupdt.PackageID = updt.Id;
            sysupdt.CoreqPackageID = "";
            // With no detector or no co-requisite array, CoreqPackageID stays "", which the forced
            // path's split logic treats as having no co-requisites.
            if (updt.Detector != null && updt.Detector.CoreqUpdates != null)
            {
                string arrCoreqPackageID = string.Empty;
                for (int cindex = 0; cindex < updt.Detector.CoreqUpdates.Length; cindex++)
                {
                    arrCoreqPackageID = arrCoreqPackageID + updt.Detector.CoreqUpdates[cindex].Id + ",";
                }
                // The length guard stops Substring from failing on an empty array, where no
                // trailing comma was added.
                if (arrCoreqPackageID.Length > 0)
                {
                    arrCoreqPackageID = arrCoreqPackageID.Substring(0, arrCoreqPackageID.Length - 1);
                }
                sysupdt.CoreqPackageID = arrCoreqPackageID;
            }
            sysupdt.PackageName = updt.Package.Name;
            sysupdt.PackageDesc = updt.Title;
            sysupdt.PackageVersion = updt.Package.Version;               
            sysupdt.CurrentInstalledVersion = updt.Package.InstalledVersion;
            var package_date = updt.Package.ReleaseDate.Date;
            // Builds the date as year-month-day with the month and day zero-padded to two digits,
            // so month 3 becomes "03".
            sysupdt.PackageReleaseDate = package_date.Year.ToString() + "-" + package_date.Month.ToString("00") + "-" + package_date.Day.ToString("00");
            sysupdt.PackageVendor = updt.Package.Vendor.VendorValue;
            if (updt.Package.PackageType != null)
            {
                sysupdt.PackageType = updt.Package.PackageType.Type.ToString();
            }
            if (updt.Package.Severity != null)
            {
                sysupdt.PackageSeverity = updt.Package.Severity.Type.ToString();
            }
            if (updt.Package.Reboot != null)
            {
                sysupdt.PackageRebootType = updt.Package.Reboot.Type.ToString();
            }
            // Sizes are passed on as plain numeric strings with no unit added.
            sysupdt.PackageSize = updt.DownloadSize.ToString();
            sysupdt.DiskSpaceRequired = updt.DiskSpaceNeeded.ToString();
            sysupdt.PackageTips = updt.Summary;
            // Only the first readme file is used, and its server path is exposed as ReadmeUrl;
            // with no readmes ReadmeUrl stays unset.
            IList readmes = updt.GetReadmeFiles();
            if (readmes.Count > 0)
            {
                sysupdt.ReadmeUrl = ((FileToDownloadBean)readmes[0]).ServerPath;
            }
            return sysupdt;

        }
        /// <summary>
        /// Returns a fixed parameter list in which both proxy and UNC credentials are reported as
        /// not required.
        /// </summary>
        public UpdateParameters GetUpdateParameters()
        {
            UpdateParameters updateParametersResponse = new UpdateParameters();
            try
            {
                UpdateParameterItem[] newListItem1 = new UpdateParameterItem[] {
                    new UpdateParameterItem(){name="ProxyRequired",value="false"},
                    new UpdateParameterItem(){name="UNCCredentialRequired",value="false"}
                };
                updateParametersResponse.ParameterList = newListItem1;
            }
            catch (Exception exception)
            {
                logger.Info(string.Format("Exception while handling Get-UpdateParameters contract request.\r\n{0}\r\n exception info:{1}", string.Empty, exception.ToString()));
            }
            return updateParametersResponse;
        }
        /// <summary>
        /// Sorts in place by ascending InstallDate using an exchange sort: O(n²) and not stable.
        /// Null arrays and arrays of fewer than two items are left unchanged. Example: dates
        /// [30,10,20]; at i=0, 30&gt;10 swaps to [10,30,20]; at i=1, 30&gt;20 swaps to [10,20,30].
        /// </summary>
        private void SortUpdatelistByDetail(ref Tvsu.UpdateHistory.DetailedUpdateHistory[] updatelist)
        {
            if (updatelist == null)
                return;
            if (updatelist.Length < 2)
                return;
            Tvsu.UpdateHistory.DetailedUpdateHistory tempDetailedUpdate = null;
            for (int i = 0; i < updatelist.Length - 1; i++)
            {
                for (int j = i + 1; j < updatelist.Length; j++)
                {
                    if (updatelist[i].InstallDate > updatelist[j].InstallDate)
                    {
                        tempDetailedUpdate = updatelist[j];
                        updatelist[j] = updatelist[i];
                        updatelist[i] = tempDetailedUpdate;
                    }
                }
            }
        }

        /// <summary>
        /// Same ascending InstallDate exchange sort as SortUpdatelistByDetail, applied to SDK
        /// update beans for GetUpdateHistory.
        /// </summary>
        private void SortUpdatelist(ref Tvsu.Beans.Update[] updatelist)
        {
            if (updatelist == null)
                return;
            if (updatelist.Length < 2)
                return;
            Tvsu.Beans.Update tempDetailedUpdate = null;
            for (int i = 0; i < updatelist.Length - 1; i++)
            {
                for (int j = i + 1; j < updatelist.Length; j++)
                {
                    if (updatelist[i].InstallDate > updatelist[j].InstallDate)
                    {
                        tempDetailedUpdate = updatelist[j];
                        updatelist[j] = updatelist[i];
                        updatelist[i] = tempDetailedUpdate;
                    }
                }
            }
        }
        /// <summary>
        /// Maps an SDK status to the history label. Both failure kinds collapse to "Failed", and
        /// any status not listed is logged and reported as "Unknown".
        /// </summary>
        private static string ParseStatus(Tvsu.Beans.UpdateStatus status)
        {
            string result = "Unknown";
            switch (status)
            {
                case UpdateStatus.Installed:
                    result = "Installed";
                    break;
                case UpdateStatus.Canceled:
                    result = "Canceled";
                    break;
                case UpdateStatus.InstallFailed:
                case UpdateStatus.DownloadFailed:
                    result = "Failed";
                    break;
                default:
                    logger.Info(string.Format("error update status:{0}", status));
                    break;
            }
            return result;
        }
        /// <summary>
        /// Builds history from the recorder's detailed records rather than from SDK status lists.
        /// It adds Crc and RollbackSupported, which GetUpdateHistory does not provide, and sorts
        /// the entries oldest first.
        /// </summary>
        public UpdateHistory GetUpdateRecord()
        {
            UpdateHistory updateHistoryResponse = new UpdateHistory();
            List<UpdateHistoryItem> updateHistoryItemList = new List<UpdateHistoryItem>();
            try
            {
                bool tmpValid = false;
                // The current Vantage version is stored in the environment manager before
                // IsShowRealResultSupported is read; the validity flag returned by reference is
                // not checked.
                Tvsu.Environment.EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref tmpValid);

                // When real results are not supported, WriteHistoryAfterRestart runs before the
                // history is read, so the read sees anything it writes.
                if (!Tvsu.Environment.EnvironmentManager.Instance.IsShowRealResultSupported)
                {
                    UpateTaskListDataBase.Instance.WriteHistoryAfterRestart();
                }
                logger.Info("Get editable Update Record list...");
                Tvsu.UpdateHistory.DetailedUpdateHistory[] allUdateHistory = Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.GetUpdateHistory();

                if (allUdateHistory != null)
                {

                    SortUpdatelistByDetail(ref allUdateHistory);

                    foreach (Tvsu.UpdateHistory.DetailedUpdateHistory updt in allUdateHistory)
                    {
                        // InstallDate is taken as ticks; the "s" format gives yyyy-MM-ddTHH:mm:ss
                        // with no zone suffix, even though the attribute is named UTCInstallDate.
                        DateTime updataHistoryItemInstalTime = new DateTime(updt.InstallDate);

                        string installTime = updataHistoryItemInstalTime.ToString("s");

                        // The order of the attributes matters: the log loop below reads indexes 0,
                        // 2 and 5, which are PackageID, PackageDesc and Status.
                        UpdateHistoryItem updateHistoryItem = new UpdateHistoryItem()
                        {
                            UpdateAttributeItemList = new List<UpdateAttributeItem>()
                        {
                            new UpdateAttributeItem(){name = "PackageID", value = updt.Id},
                            new UpdateAttributeItem(){name = "PackageName", value = updt.PackageName},
                            new UpdateAttributeItem(){name = "PackageDesc", value = updt.PackageDesc},
                            new UpdateAttributeItem(){name = "Version", value = updt.Version},
                            new UpdateAttributeItem(){name = "UTCInstallDate", value = installTime},
                            new UpdateAttributeItem(){name = "Status", value = updt.Status},
                            new UpdateAttributeItem(){name = "PackageSize", value = updt.PackageSize},
                            new UpdateAttributeItem(){name = "PackageReleaseDate", value = updt.PackageReleaseDate},
                            new UpdateAttributeItem(){name = "RebootType", value = updt.RebootType},
                            new UpdateAttributeItem(){name = "Crc", value = updt.Crc},
                            new UpdateAttributeItem(){name = "RollbackSupported", value = !string.IsNullOrEmpty(updt.HardwareId)+""}
                        }
                        };
                        updateHistoryItemList.Add(updateHistoryItem);
                    }
                    foreach (UpdateHistoryItem updateItems in updateHistoryItemList)
                    {
                        logger.Info("Update history item:\n " + updateItems?.UpdateAttributeItemList[0]?.value + " \n " + updateItems?.UpdateAttributeItemList[2]?.value + " \n " + updateItems?.UpdateAttributeItemList[5]?.value);
                    }

                }
                // A null history gives an empty array. An exception before this line leaves
                // UpdateHistoryList unset instead.
                updateHistoryResponse.UpdateHistoryList = updateHistoryItemList.ToArray();
            }
            catch (Exception exception)
            {
                logger.Info(string.Format("Exception while handling Get-UpdateHistory contract request.\r\n{0}\r\n exception info:{1}", string.Empty, exception.ToString()));
            }
            return updateHistoryResponse;
        }

        /// <summary>
        /// Writes the shared static flag; it applies to every instance, not only this one.
        /// </summary>
        public static void SetDelayedRestartRunning(bool delayedRestartRunning)
        {
            _isDelayedRestartRunning = delayedRestartRunning;
        }

        public static void SetRebootNeeded(bool rebootNeeded)
        {
            _isRebootNeeded = rebootNeeded;
        }

        /// <summary>
        /// Builds history from SDK status lists. Installed, InstallFailed, DownloadFailed and
        /// Canceled updates are merged, sorted by InstallDate and mapped to name/value attribute
        /// items whose Status comes from ParseStatus.
        /// </summary>
        public UpdateHistory GetUpdateHistory()
        {
            UpdateHistory updateHistoryResponse = new UpdateHistory();
            List<UpdateHistoryItem> updateHistoryItemList = new List<UpdateHistoryItem>();
            try
            {
                logger.Info("Get UpDateHistory list...");
                SuSdk sdk = SuSdk.Instance;

                // The four status lists are joined in pairs and then combined; order does not
                // matter because the result is sorted afterwards.
                var allInstalledUpdates = Tools.JoinLists(sdk.GetUpdatesByStatus(UpdateStatus.Installed), sdk.GetUpdatesByStatus(UpdateStatus.InstallFailed));
                var allFailUpdates = Tools.JoinLists(sdk.GetUpdatesByStatus(UpdateStatus.DownloadFailed), sdk.GetUpdatesByStatus(UpdateStatus.Canceled));
                Tvsu.Beans.Update[] allUdateHistory = Tools.JoinLists(allInstalledUpdates, allFailUpdates);

                if (allUdateHistory != null)
                {

                    // The list is logged both before and after sorting so the order can be
                    // compared in the log.
                    logger.Info(string.Format("Before sort update list:\r\nlength: {0}\r\n{1}", allUdateHistory.Length, GetUpdateListAsString(allUdateHistory)));
                    SortUpdatelist(ref allUdateHistory);
                    logger.Info(string.Format("After sort update list:\r\nlength: {0}\r\n{1}", allUdateHistory.Length, GetUpdateListAsString(allUdateHistory)));

                    foreach (Tvsu.Beans.Update updt in allUdateHistory)
                    {
                        DateTime updataHistoryItemInstalTime = new DateTime(updt.InstallDate);

                        var package_date = updt.Package.ReleaseDate.Date;

                        string installTime = updataHistoryItemInstalTime.ToString("s");

                        string package_date_str = package_date.Year.ToString() + "-" + package_date.Month.ToString("00") + "-" + package_date.Day.ToString("00");
                        UpdateHistoryItem updateHistoryItem = new UpdateHistoryItem()
                        {
                            UpdateAttributeItemList = new List<UpdateAttributeItem>()
                        {
                            new UpdateAttributeItem(){name = "PackageID", value = updt.Id},
                            new UpdateAttributeItem(){name = "PackageName", value = updt.Package.Name},
                            new UpdateAttributeItem(){name = "PackageDesc", value = updt.Title},
                            new UpdateAttributeItem(){name = "Version", value = updt.Package.Version},
                            new UpdateAttributeItem(){name = "UTCInstallDate", value = installTime},
                            new UpdateAttributeItem(){name = "Status", value = ParseStatus(updt.Status)},
                            new UpdateAttributeItem(){name = "PackageSize", value = updt.DownloadSize.ToString()},
                            new UpdateAttributeItem(){name = "PackageReleaseDate", value = package_date_str},
                            new UpdateAttributeItem(){name = "RebootType", value = updt.Package.Reboot?.Type.ToString()}
                        }
                        };
                        updateHistoryItemList.Add(updateHistoryItem);
                    }
                }
                updateHistoryResponse.UpdateHistoryList = updateHistoryItemList.ToArray();
            }
            catch (Exception exception)
            {
                logger.Info(string.Format("Exception while handling Get-UpdateHistory contract request.\r\n{0}\r\n exception info:{1}", string.Empty, exception.ToString()));
            }
            return updateHistoryResponse;
        }

        /// <summary>
        /// Returns three named times: last scan, last install and next scheduled scan. The schedule
        /// lookup has its own try, so a task scheduler failure leaves only NextScheduledScan empty
        /// and keeps the other two values.
        /// </summary>
        public MostRecentUpdateInfo GetMostRecentUpdateInfo()
        {
            MostRecentUpdateInfo mostRecentInfoResponse = new MostRecentUpdateInfo();
            try
            {
                logger.Info("Get MostRecentUpdateInfo list...");

                string MostRecentScanTime = string.Empty;
                string UpdatesLastInstalledTime = string.Empty;
                string NextScheduledScanTime = string.Empty;

                // The last scan time is stored as a DateTime binary value; a stored 0 would
                // produce "0001-01-01T00:00:00".
                MostRecentScanTime = DateTime.FromBinary(PluginDataBase.Instance.GetCheckUpdateHistoys()).ToString("s");

                UpdatesLastInstalledTime = Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.GetLastInstalledTime();


                try
                {
                    // The scheduler's registered task collection is indexed from 1, hence the loop
                    // runs from 1 through Count inclusive.
                    TaskScheduler.IRegisteredTaskCollection tmpfolder = ConfigScheduledTask.Tool_Schedule.GetAllTasks(_ScheduleTaskPath);
                    if (tmpfolder != null)
                    {
                        for (int i = 1; i <= tmpfolder.Count; i++)
                        {
                            var task = tmpfolder[i];
                            // Task names are matched exactly and case-sensitively, and the first
                            // match wins. When nothing matches, NextScheduledScan stays an empty
                            // string.
                            if (task.Name.Equals(_ScheduleWeeklyTaskName))
                            {
                                NextScheduledScanTime = task.NextRunTime.ToString("s");
                                break;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    logger.Info(string.Format("Exception while handling GetMostRecentUpdateInfo file path contract request.\r\n{0}\r\n exception info:{1}", string.Empty, exception.ToString()));
                }


                MostRecentUpdateItem[] MostRecentInfoArray = new MostRecentUpdateItem[]
                {
                    new MostRecentUpdateItem(){name = "MostRecentScan", value = MostRecentScanTime},
                    new MostRecentUpdateItem(){name = "UpdatesLastInstalled", value = UpdatesLastInstalledTime},
                    new MostRecentUpdateItem(){name = "NextScheduledScan", value = NextScheduledScanTime}
                };
                // An exception before this line, for example while reading the scan time, leaves
                // MostRecentUpdateList unset.
                mostRecentInfoResponse.MostRecentUpdateList = MostRecentInfoArray;
            }
            catch (Exception exception)
            {
                logger.Info(string.Format("Exception while handling GetMostRecentUpdateInfo contract request.\r\n{0}\r\n exception info:{1}", string.Empty, exception.ToString()));
            }
            return mostRecentInfoResponse;
        }
        /// <summary>
        /// Gets the ignored updates.
        /// </summary>
        /// <returns></returns>
        internal IgnoredUpdateResponse GetIgnoredUpdates()
        {
            // A missing file and a failed read both give a new, empty response, so callers never
            // get null.
            IgnoredUpdateResponse ignoredUpdateResponse = new IgnoredUpdateResponse();
            try
            {
                //Check if the ignored updates info file exists
                if (File.Exists(_IgnoredUpdatesXmlPath))
                {
                    using (Stream stream = File.OpenRead(_IgnoredUpdatesXmlPath))
                    {
                        // The file is parsed as XML and turned back into a string for the
                        // serializer, so malformed XML throws here and drops into the
                        // empty-response fallback.
                        ignoredUpdateResponse = Serializer.Deserialize<IgnoredUpdateResponse>(XDocument.Load(stream).ToString());
                    }
                }
                else
                {
                    ignoredUpdateResponse = new IgnoredUpdateResponse();
                }
            }
            catch (Exception e)
            {
                ignoredUpdateResponse = new IgnoredUpdateResponse();
                logger.Logger.Log(Level.Warning, "Exception in GetIgnoredUpdates.", e);
            }

            return ignoredUpdateResponse;
        }

        /// <summary>
        /// Get FreeDiskSpaceLeft response with available disk size in bytes
        /// </summary>
        /// <param name="intermediateResponseFunction"></param>
        /// <returns></returns>
        public async Task<FreeDiskSpaceResponse> GetFreeDiskSpace(Action<Response> intermediateResponseFunction)
        {
            FreeDiskSpaceResponse freeDiskSpaceResponse = new FreeDiskSpaceResponse();
            try
            {
                // The drive is the first two characters of the common application data path, for
                // example "C:\ProgramData" gives "C:". On failure AvaliableSizeInBytes stays
                // unset.
                ulong freeDiskSpaceBytes = Telrevex.Util.DiskUtilities.AvailableDiskSpaceByAPI(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).Substring(0, 2));
                freeDiskSpaceResponse.AvaliableSizeInBytes = freeDiskSpaceBytes.ToString();
            }
            catch (Exception ex)
            {
                logger.Logger.Log(Level.Warning, "Exception in GetFreeDiskSpace.", ex);
            }
            return freeDiskSpaceResponse;

        }
        #endregion
    }
}
