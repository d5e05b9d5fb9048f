/*
 * Keeps one update session on disk as an XML file: a stage plus a status item for each package.
 * The lazy singleton loads that file once, and every method that changes the session saves the
 * whole object straight back. When a status change leaves no item pending, the stage becomes idle
 * and OnSessionFinished writes history, install metrics and dock WMI records for each finished
 * package. After a restart, BeginToDetectInstall re-verifies packages against the system before
 * CheckAndNotify decides on the toast. Each Create* method first drops an idle session, so only a
 * finished session is ever replaced.
 */
#region
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.Vantage.RpcClient;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System;


using Tvsu.Beans;
using Tvsu.Util;
using Tvsu.Environment;
using Tvsu.Gur;
using Tvsu.UpdateHistory;
using Tvsu.Util.Log;
using Telrevex.FileDownloader;
using Telrevex.Util;
using PSUH = Telrevex.Util.StringUtil;
using Tvsu.WMI.Dock;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;

using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using Microsoft.Win32;
using Tvsu.WMI;

using Telrevex.XmlPackageProcessor;
using Tvsu.UpdateHistory;

using System.Linq;
using Common;
using System;
using Evritra.VantageService.Utilities;
using System.IO;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using static System.Net.Mime.MediaTypeNames;

using Tvsu.Engine.Process;
using Upd = Tvsu.Beans.Update;
using UpdateStatus = Tvsu.Beans.UpdateStatus;
using Tvsu.Engine;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;

#endregion

namespace Tvsu.Engine
{
    /// <summary>
    /// Wraps one deserialized UpateTaskListInfo and its file. Methods are not synchronized beyond
    /// singleton creation, so callers share the same in-memory session object.
    /// </summary>
    public class UpateTaskListDataBase
    {
        /// <summary>
        /// Null when no file existed at load, after InitUpdateTaskList, or until a Create* method
        /// builds a new session; nearly every member checks for null before use.
        /// </summary>
        private UpateTaskListInfo _UpdateTaskListInfo;
        /// <summary>
        /// Fixed at construction from the app data folder plus the session subfolder. The same file
        /// is read at init, fully rewritten on each save, and deleted by
        /// DeleteUpdateTaskListIfIsIdle.
        /// </summary>
        private string UpdateTaskListXmlPath = EnvironmentManager.GetAppDataFolder() + "session\\UpdateTaskList.xml";
        /// <summary>
        /// Static and set once BeginToDetectInstall does its work, so detect-install runs at most
        /// once per process even if the method is called again.
        /// </summary>
        public static bool IsDetectInstallFlag = false;
        /// <summary>
        /// Used together with InstallTimeKey by SetInstallTimeInRegistry and
        /// GetInstallTimeFromRegistry.
        /// </summary>
        public const string strAddinRegistryKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin";
        private const string InstallTimeKey = "InstallTime";
        /// <summary>
        /// Whether this registry key exists is one of the two conditions CheckAndNotify needs
        /// before it shows the after-install toast.
        /// </summary>
        private const string CompanionKeyPath = "HKEY_CURRENT_USER\\SOFTWARE\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppContainer\\Storage\\E046963F.EvritraCompanion_k1h2ywk1493x8";
        private static UpateTaskListDataBase instance = null;
        private static TvsuLogger tvsuLogger = TvsuLogger.Instance;
        /// <summary>
        /// Guards only creation of the singleton; no other member takes this lock.
        /// </summary>
        public static readonly object isInstanceLock = new Object();


        /// <summary>
        /// Public and empty: an object built directly skips InitUpdateTaskListDataBase, so its
        /// session stays null until a Create* method runs.
        /// </summary>
        public UpateTaskListDataBase()
        {
        }

        /// <summary>
        /// The first access creates the object and loads the file from disk; every later access
        /// returns that same object.
        /// </summary>
        public static UpateTaskListDataBase Instance
        {
            get
            {
                lock (isInstanceLock)
                {
                    if (instance == null)
                    {
                        tvsuLogger.Info("Start UpateTaskListDataBase Instance init");

                        instance = new UpateTaskListDataBase();
                        // Loading happens inside the lock, so a second thread waiting on Instance
                        // never gets an object whose session has not been read yet.
                        instance.InitUpdateTaskListDataBase();

                        tvsuLogger.Info("End UpateTaskListDataBase Instance init");
                    }
                    return instance;
                }           
            }
        }
        
        /// <summary>
        /// Prefers the app name stored in the session; a null or empty value, or no session at all,
        /// falls back to the environment's auto-update app name.
        /// </summary>
        public string CurrentAppName
        {
            get
            {
                string appName = GetUpdateTaskAppName();
                if (string.IsNullOrEmpty(appName))
                {
                    appName = Telrevex.Util.EnvironmentUtilities.AutoUpdateCurrentAppName;
                }

                return appName;
            }
        }
        /// <summary>
        /// Leaves the field unchanged when the file is missing. A read, parse or deserialize
        /// failure is only logged, so the object stays usable with a null session.
        /// </summary>
        public void InitUpdateTaskListDataBase()
        {
            try
            {
                tvsuLogger.Info("InitUpdateTaskListDataBase from file: " + UpdateTaskListXmlPath);
                if (File.Exists(UpdateTaskListXmlPath))
                {
                    // FileShare.Read lets other readers open the file while it is being loaded.
                    using (System.IO.FileStream fs = File.Open(UpdateTaskListXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {

                        XmlReaderSettings xms = new XmlReaderSettings();
                        // DTDs are ignored and the resolver is null, so external resources named
                        // in the file are not resolved. CheckCharacters false lets characters
                        // invalid in XML through instead of failing the load.
                        xms.DtdProcessing = DtdProcessing.Ignore;
                        xms.XmlResolver = null;
                        xms.CheckCharacters = false;
                        xms.IgnoreWhitespace = true;

                        using (XmlReader reader = XmlReader.Create(fs, xms))
                        {
                            XDocument doc = XDocument.Load(reader);
                            // The XML is parsed into an XDocument and then passed to Serializer as
                            // text, so whitespace-only nodes dropped by the reader settings never
                            // reach deserialization.
                            _UpdateTaskListInfo = Serializer.Deserialize<UpateTaskListInfo>(doc.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("InitUpdateTaskListDataBase exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Acts only after a system restart, only once the singleton exists, and only once per
        /// process. It works on the static instance, not on this. Detection runs before
        /// CheckAndNotify so that the statuses are final when the toast decision is made.
        /// </summary>
        public void BeginToDetectInstall(detectInstallProgressDelegate detectInstallDelegate)
        {
            if (SystemStateManager.IsSystemRestarted() && instance != null && !IsDetectInstallFlag)
            {
                // Set before the work starts, so a later call never repeats detection, even when
                // this pass finds nothing to verify.
                IsDetectInstallFlag = true;
                instance.ChangeStatusByDetectInstall(detectInstallDelegate);
                instance.CheckAndNotify();
            }
        }

        /// <summary>
        /// Maps internal status names to the hyphenated strings used in responses, for example
        /// "downloadfailed" to "download-failed" and "pendingdetectinstall" to
        /// "pending-detectinstall". Matching is exact and case-sensitive. Any other value,
        /// including manuallyCancelled, returns an empty string.
        /// </summary>
        public static string GetStatusStringForResponse(string status)
        {
            string statusString = string.Empty;
            switch(status)
            {
                case "pendingdownload":
                    statusString = "pending-download";
                    break;
                case "downloading":
                    statusString = "downloading";
                    break;
                case "downloaded":
                    statusString = "downloaded";
                    break;
                case "downloadfailed":
                    statusString = "download-failed";
                    break;
                case "pendinginstall":
                    statusString = "pending-install";
                    break;
                case "installing":
                    statusString = "installing";
                    break;
                case "pendingdetectinstall":
                    statusString = "pending-detectinstall";
                    break;
                case "installed":
                    statusString = "installed";
                    break;
                case "installfailed":
                    statusString = "install-failed";
                    break;
                case "canceled":
                    statusString = "canceled";
                    break;
                case "IgnoredDueToACNotPlugged":
                    statusString = "IgnoredDueToACNotPlugged";
                    break;             
                default:
                    break;
            }
            return statusString;
        }

        /// <summary>
        /// Treats every status outside the terminal set as pending, and also excludes
        /// pendingdetectinstall. For example, "downloading" gives true and "pendingdetectinstall"
        /// gives false. A null or unknown status is not in the list, so it counts as pending.
        /// </summary>
        public bool IsPendingStatusExcludePendingDetectInstall(string status)
        {
            if (status != UpdateTaskStatus.downloadfailed.ToString()
             && status != UpdateTaskStatus.installed.ToString()
             && status != UpdateTaskStatus.installfailed.ToString()
             && status != UpdateTaskStatus.canceled.ToString()
             && status != UpdateTaskStatus.manuallyCancelled.ToString()
             && status != UpdateTaskStatus.IgnoredDueToACNotPlugged.ToString()
             && status != UpdateTaskStatus.pendingdetectinstall.ToString())
                return true;

            return false;         
        }

        /// <summary>
        /// Same test as above, except that pendingdetectinstall counts as pending. A package
        /// waiting for post-reboot verification therefore keeps the session from becoming idle.
        /// </summary>
        public bool IsPendingStatus(string status)
        {
            if (status != UpdateTaskStatus.downloadfailed.ToString()
             && status != UpdateTaskStatus.installed.ToString()
             && status != UpdateTaskStatus.installfailed.ToString()
             && status != UpdateTaskStatus.canceled.ToString()
             && status != UpdateTaskStatus.manuallyCancelled.ToString()
             && status != UpdateTaskStatus.IgnoredDueToACNotPlugged.ToString())
                return true;

            return false;
        }

        /// <summary>
        /// True only for a non-idle session where at least one item is pendingdetectinstall and no
        /// other item is pending. For example, [installed, pendingdetectinstall] gives true,
        /// [downloading, pendingdetectinstall] gives false, and a list with only finished items
        /// gives false.
        /// </summary>
        public bool IsOnlyExistPendingDetectInstallPendingStatus()
        {
            bool isOnlyExistPendingDetectInstallPendingStatus = false;
            bool isExistOtherPendingStatus = false;
            bool isExistPendingDetectInstallPendingStatus = false;
            if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
            {
                if (UpdateTaskStage.idle.ToString() != _UpdateTaskListInfo.Stage)
                {                   
                    foreach (var item in _UpdateTaskListInfo.UpdateStatusList)
                    {
                        if (IsPendingStatus(item.Status))
                        {
                            if (item.Status == UpdateTaskStatus.pendingdetectinstall.ToString())
                            {
                                isExistPendingDetectInstallPendingStatus = true;
                            }
                            else
                            {
                                isExistOtherPendingStatus = true;
                            }
                        }
                    }
                    isOnlyExistPendingDetectInstallPendingStatus = !isExistOtherPendingStatus && isExistPendingDetectInstallPendingStatus;
                }
            }         

            return isOnlyExistPendingDetectInstallPendingStatus;
        }

        /// <summary>
        /// Sorts the session's items into two lists. Items already marked installed, installfailed
        /// or pendingdetectinstall are re-verified, with the reboot flag set only for
        /// pendingdetectinstall. Items still pending download or install are verified with the flag
        /// off. Each package is checked through gur2.DetectInstall from inside its own folder, and
        /// the result is written to the task list, the update history and DataBase.
        /// </summary>
        private void ChangeStatusByDetectInstall(detectInstallProgressDelegate detectInstallDelegate)
        {
            try
            {
                KeyProcessLogger.Instance.SetCurrentUpdatePhase(UpdatePhase.DetectInstallUpdate);
                KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.VerifyingInstallation);
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    if (UpdateTaskStage.idle.ToString() != _UpdateTaskListInfo.Stage)
                    {
                        // Passed unchanged to every progress callback; it is true only when reboot
                        // verification is the sole remaining work, so the caller can decide
                        // whether to show this progress.
                        bool isReportProgress = IsOnlyExistPendingDetectInstallPendingStatus();
                        tvsuLogger.Info("Start detect install! Is report detect install progress:" + isReportProgress.ToString());
                        int progressValue = 0;
                        int currentCount = 0;
                        UpdateHistoryManager manager = new UpdateHistoryManager();
                        ArrayList updateList = new ArrayList();
                        ArrayList updateListPendingInstall = new ArrayList();
                        ArrayList updateListPendingDetectInstall = new ArrayList();
                        // Reports 0 before any lookup, so the caller has a starting value even if
                        // the session holds nothing to verify.
                        detectInstallDelegate(progressValue, isReportProgress);
                        Dictionary<string, Tvsu.Beans.Update> dict = new Dictionary<string, Tvsu.Beans.Update>();
                        Dictionary<Tvsu.Beans.Update, string> updateDescriptor = new Dictionary<Tvsu.Beans.Update, string>();
                        // Fills dict with plugin Update objects keyed by package id; an item whose
                        // id is missing from it cannot be verified.
                        PluginDataBase.Instance.GetPluginDataBase(ref dict, ref updateDescriptor);
                        foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                        {
                            if (UpdateTaskStatus.installed.ToString() == update.Status
                                    || UpdateTaskStatus.installfailed.ToString() == update.Status
                                    || UpdateTaskStatus.pendingdetectinstall.ToString() == update.Status)
                            {
                                if (dict.ContainsKey(update.PackageID))
                                {
                                    try
                                    {
                                        // Copies the install date recorded in DataBase onto the
                                        // plugin object. If the lookup throws, the failure is only
                                        // logged and the update is still queued with its old date.
                                        Update updateForinstallDate = DataBase.Instance.GetUpdate(dict[update.PackageID]);
                                        dict[update.PackageID].InstallDate = updateForinstallDate.InstallDate;
                                    }
                                    catch (Exception ex)
                                    {
                                        tvsuLogger.Info("GetUpdate exception! " + ex.Message);
                                    }                                    
                                    // Installed and installfailed items are queued as well, so an
                                    // earlier result is checked again against the system;
                                    // IsCanChangeStatus allows one terminal status to replace
                                    // another, so installfailed can become installed.
                                    updateList.Add(dict[update.PackageID]);
                                    if (update.Status == UpdateTaskStatus.pendingdetectinstall.ToString())
                                    {
                                        // Membership in this list later sets isNeedReboot to true
                                        // for the DetectInstall call.
                                        updateListPendingDetectInstall.Add(dict[update.PackageID]);
                                    }
                                }
                                else
                                {
                                    // An item already finished but unknown to the plugin data is
                                    // only logged; its status stays as it was.
                                    tvsuLogger.Info(string.Format("Update {0} can't found! status: {1}", update.PackageID, update.Status));
                                }
                            }
                            else
                            {
                                if (IsPendingStatusExcludePendingDetectInstall(update.Status))
                                {
                                    if (dict.ContainsKey(update.PackageID))
                                    {
                                        try
                                        {
                                            Update updateForinstallDate = DataBase.Instance.GetUpdate(dict[update.PackageID]);
                                            dict[update.PackageID].InstallDate = updateForinstallDate.InstallDate;
                                        }
                                        catch (Exception ex)
                                        {
                                            tvsuLogger.Info("GetUpdate exception! " + ex.Message);
                                        }
                                        updateListPendingInstall.Add(dict[update.PackageID]);
                                    }
                                    else
                                    {
                                        tvsuLogger.Info(string.Format("Update {0} can't found! status: {1}", update.PackageID, update.Status));
                                        // A pending item unknown to the plugin data is failed at
                                        // once through ChangeUpdateTaskStatus, which may itself
                                        // end the session if nothing else is pending.
                                        ChangeUpdateTaskStatus(update.PackageID, UpdateTaskStatus.installfailed);
                                    }
                                }                               
                            }
                        }

                        // Progress becomes 8 after sorting, then 36 once the verification helpers
                        // are ready.
                        progressValue = progressValue + 8;
                        detectInstallDelegate(progressValue, isReportProgress);
                        // With nothing to verify, the whole detection block is skipped and
                        // progress stays at 8.
                        if (updateList.Count > 0 || updateListPendingInstall.Count > 0)
                        {
                            Tvsu.Gur.GUR2 gur2 = new Tvsu.Gur.GUR2();
                            Tvsu.Egather.EgatherParser eParser = Tvsu.Egather.EgatherManager.Egather;
                            progressValue = progressValue + 28;
                            detectInstallDelegate(progressValue, isReportProgress);                            

                            foreach (Upd update in updateList)
                            {
                                // DetectInstall runs with the package folder as the working
                                // directory. The old directory is saved first and restored after
                                // each package, so one package's folder does not leak into the
                                // next or into later code.
                                string oldCurrentDirectory = System.Environment.CurrentDirectory;

                                bool packageDirectoryExist = Directory.Exists(update.LocalPath);
                                if (packageDirectoryExist)
                                {
                                    System.Environment.CurrentDirectory = update.LocalPath;
                                }

                                gur2.SetXmlDescriptor(update);
                                gur2.EGatherParser = eParser;
                                String version = string.Empty;
                                KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(update.Package.Id, update.Source, update.Package.Reboot.Type, update.Package.Version, update.Title);
                                bool isNeedReboot = updateListPendingDetectInstall.Contains(update);
                                // When the package folder is missing, DetectInstall is not called
                                // at all and the package is counted as failed.
                                if (packageDirectoryExist && gur2.DetectInstall(ref version, isNeedReboot))
                                {
                                    // For driver packages, the version returned through the ref
                                    // argument is stored as the hardware id and saved to DataBase.
                                    if (update.Package?.PackageType?.Type == PackageType.Driver)
                                    {
                                        update.HardwareId = version;
                                        DataBase.Instance.ChangeHardwareId(update, false);
                                    }
                                    tvsuLogger.Info(string.Format("Update {0} detect install result is success, package exists: {1}", update.Id, packageDirectoryExist));
                                    // On success, the steps run in this order: task list status,
                                    // history entry, DataBase status, then cleanup of the package
                                    // folder down to the files FillArrayList keeps.
                                    ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installed);
                                    manager.SaveUpdateHistory(update, "InstallSuccess", "");
                                    DataBase.Instance.ChangeStatus(update, UpdateStatus.INSTALL_SUCCESSFUL);
                                    ArrayList arrList = new ArrayList();
                                    FillArrayList(arrList, update);
                                    CleanFolder(update.LocalPath, arrList);                                      
                                }
                                else
                                {
                                    tvsuLogger.Info(string.Format("Update {0} detect install result is failure:", update.Id));
                                    // On failure, the task list, history and DataBase all record
                                    // installfailed, and the folder is left untouched.
                                    ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installfailed);
                                    manager.SaveUpdateHistory(update, "InstallFailed", "");
                                    DataBase.Instance.ChangeStatus(update, UpdateStatus.INSTALL_FAILED);
                                }

                                System.Environment.CurrentDirectory = oldCurrentDirectory;
                                currentCount++;
                                progressValue = progressValue + currentCount / updateList.Count * 56;
                                detectInstallDelegate(progressValue, isReportProgress);
                            }

                            // Items that were still pending download or install are verified with
                            // the reboot flag off.
                            foreach (Upd update in updateListPendingInstall)
                            {
                                string oldCurrentDirectory = System.Environment.CurrentDirectory;

                                bool packageDirectoryExist = Directory.Exists(update.LocalPath);
                                if (packageDirectoryExist)
                                {
                                    System.Environment.CurrentDirectory = update.LocalPath;
                                }

                                gur2.SetXmlDescriptor(update);
                                gur2.EGatherParser = eParser;
                                String version = string.Empty;
                                KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(update.Package.Id, update.Source, update.Package.Reboot.Type, update.Package.Version, update.Title);
                                if (packageDirectoryExist && gur2.DetectInstall(ref version, false))
                                {
                                    if (update.Package?.PackageType?.Type == PackageType.Driver)
                                    {
                                        update.HardwareId = version;
                                        DataBase.Instance.ChangeHardwareId(update, false);
                                    }
                                    tvsuLogger.Info(string.Format("Update {0} detect install result is success:", update.Id));
                                    // A zero install date is replaced with the current time in
                                    // ticks and written through ChangeInstallDate before the
                                    // status changes, so the later history entry carries a date.
                                    if (update.InstallDate == 0)
                                    {
                                        //workaround to fix install date to correct value
                                        update.InstallDate = DateTime.Now.Ticks;
                                        DataBase.Instance.ChangeInstallDate(update, false);
                                    }
                                    ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installed);
                                    manager.SaveUpdateHistory(update, "InstallSuccess", "");                                                                                                     
                                    DataBase.Instance.ChangeStatus(update, UpdateStatus.INSTALL_SUCCESSFUL);
                                }
                                else
                                {                                    
                                    // This branch sets only the DataBase status and writes a log
                                    // line; the task-list entry keeps its pending status, and no
                                    // history entry is written here.
                                    DataBase.Instance.ChangeStatus(update, UpdateStatus.INSTALL_FAILED);
                                    tvsuLogger.Info(string.Format("Update {0} detect install result is failure, package exists: {1}", update.Id, packageDirectoryExist));
                                }

                                System.Environment.CurrentDirectory = oldCurrentDirectory;
                            }
                        }
                        // 100 is reported only when the stage reached idle during this pass, that
                        // is when the last pending item was finished by a ChangeUpdateTaskStatus
                        // call above.
                        if (UpdateTaskStage.idle.ToString() == _UpdateTaskListInfo.Stage)
                        {
                            detectInstallDelegate(progressValue = 100, isReportProgress);
                        }

                        // The history export to WMI runs only when this environment check returns
                        // true.
                        if (Telrevex.Util.EnvironmentUtilities.IsVantageLEInstalled())
                        {
                            manager.ExportUpdateHistoryToWmi();
                        }

                        tvsuLogger.Info("End detect install!");
                    }
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("ChangeStatusByDetectInstall exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the list of files CleanFolder must keep: external, license, readme and XML
        /// descriptor files, plus installer files only when KeepInstallerFile is "YES" in any
        /// letter case. Doubled backslashes become single ones so the stored paths can equal the
        /// entries returned by Directory.GetFiles.
        /// </summary>
        private void FillArrayList(ArrayList list, Upd upd)
        {
            foreach(Telrevex.FileDownloader.FileToDownloadBean fileToDownload in upd.GetExternalFiles())
            {
                if (!list.Contains(fileToDownload.LocalPath))
                {
                    list.Add(fileToDownload.LocalPath.Replace("\\\\", "\\"));
                }
            }

            // ToUpper makes "yes", "Yes" and "YES" all keep the installers; any other value lets
            // CleanFolder delete them.
            if (Tvsu.Environment.EnvironmentManager.Instance.KeepInstallerFile.ToUpper() == "YES")
            {
                foreach (Telrevex.FileDownloader.FileToDownloadBean fileToDownload in upd.GetInstallerFiles())
                {
                    if (!list.Contains(fileToDownload.LocalPath))
                    {
                        list.Add(fileToDownload.LocalPath.Replace("\\\\", "\\"));
                    }
                }
            }            

            foreach (Telrevex.FileDownloader.FileToDownloadBean fileToDownload in upd.GetLicenseFiles())
            {
                if (!list.Contains(fileToDownload.LocalPath))
                {
                    list.Add(fileToDownload.LocalPath.Replace("\\\\", "\\"));
                }
            }

            foreach (Telrevex.FileDownloader.FileToDownloadBean fileToDownload in upd.GetReadmeFiles())
            {
                if (!list.Contains(fileToDownload.LocalPath))
                {
                    list.Add(fileToDownload.LocalPath.Replace("\\\\", "\\"));
                }
            }

            foreach (Telrevex.FileDownloader.FileToDownloadBean fileToDownload in upd.GetXmlDescriptorFile())
            {
                if (!list.Contains(fileToDownload.LocalPath))
                {
                    list.Add(fileToDownload.LocalPath.Replace("\\\\", "\\"));
                }
            }
        }

        /// <summary>
        /// Cleans only a folder whose last path segment sits directly under "session\Repository\".
        /// For example, "C:\x\session\Repository\pkg1\" gives d = "C:\x\session\Repository\pkg1"
        /// and strId = "pkg1", so cleaning goes ahead. "C:\temp\pkg1" returns untouched.
        /// </summary>
        private void CleanFolder(string dir, ArrayList arrList)
        {
            string d = dir.Replace("\\\\", "\\");
            if (d.EndsWith("\\"))
            {
                d = d.Substring(0, d.Length - 1);
            }

            string strId = d.Substring(d.LastIndexOf("\\") + 1);
            if (!dir.Contains("session\\Repository\\" + strId))
            {
                return;
            }

            // Every subdirectory is removed whatever it holds; a failed delete is ignored and the
            // loop moves on.
            string[] dirs = Directory.GetDirectories(dir);
            if (dirs != null)
            {
                foreach (string d1 in dirs)
                {
                    try
                    {
                        Telrevex.Util.DiskUtilities.DeleteDirectory(d1);
                    }
                    catch { }
                }
            }

            // Top-level files are deleted unless their path appears in arrList; the string
            // comparison is exact and case-sensitive.
            string[] filedirs = Directory.GetFiles(dir);
            if (filedirs != null)
            {
                foreach (string f1 in filedirs)
                {
                    if (!arrList.Contains(f1))
                    {
                        try
                        {
                            File.Delete(f1);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Works only on an idle session whose CheckNotifyFlag is exactly "false". The flag is set
        /// to "true" and saved before the scan, so each session triggers the toast at most once,
        /// even if a later call or a restart runs this again.
        /// </summary>
        public void CheckAndNotify()
        {
            try
            {
                bool isExistInstalled = false;              
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    if (UpdateTaskStage.idle.ToString() == _UpdateTaskListInfo.Stage)
                    {
                        tvsuLogger.Info("start to CheckAndNotify! CheckNotifyFlag is " + _UpdateTaskListInfo.CheckNotifyFlag);
                        if ("false" == _UpdateTaskListInfo.CheckNotifyFlag)
                        {
                            _UpdateTaskListInfo.CheckNotifyFlag = "true";
                            this.SaveUpdteTaskListDatabase();
                            foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                            {
                                if (UpdateTaskStatus.installed.ToString() == update.Status)
                                {
                                    isExistInstalled = true;                                   
                                    break;
                                }
                            }
                        }                       
                    }
                }
                if (isExistInstalled)
                {
                    tvsuLogger.Info("start to toast after updates installed!");
                    // Even with an installed item, the toast also needs the registry key above to
                    // exist and CurrentAppName to equal one fixed app name.
                    if (SystemContextRegistrySystemManager.IsKeyPathExsit(CompanionKeyPath) && CurrentAppName.Equals("Evritra Vantage"))
                    {
                        Tvsu.Util.NotificationManager.PopupToastMessageAfterInstall();
                    }
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("CheckAndNotify exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Serializes the whole session and overwrites the file. A null session writes nothing and
        /// leaves any existing file alone. On failure the in-memory session stays changed while the
        /// file keeps its earlier content.
        /// </summary>
        public void SaveUpdteTaskListDatabase()
        {
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    XDocument doc = XDocument.Parse(Serializer.Serialize<UpateTaskListInfo>(_UpdateTaskListInfo));
                    doc.Save(UpdateTaskListXmlPath);
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("SaveUpdteTaskListDatabase exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Stores install-result fields on the first item whose id matches. The session is saved
        /// even when no item matches, and the saved values are later read by OnSessionFinished for
        /// metrics.
        /// </summary>
        public void CacheMetricData(string packageID, string installTime, string returnCode = "0", string installerExecuted = "false", string installResultDescription = "")
        {
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                    {
                        if (update.PackageID.Equals(packageID))
                        {
                            update.InstallTime = installTime;
                            update.ReturnCode = returnCode;
                            update.InstallResultDescription = installResultDescription;
                            update.InstallerExecuted = installerExecuted;
                            break;
                        }
                    }

                    this.SaveUpdteTaskListDatabase();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("ChangeUpdateTaskStatus exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Marks the item so that OnSessionFinished does not send its install metrics a second
        /// time.
        /// </summary>
        public void FinishRecordingMetric(string packageID)
        {
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                    {
                        if (update.PackageID.Equals(packageID))
                        {
                            update.MetricsRecorded = "true";
                            break;
                        }
                    }

                    this.SaveUpdteTaskListDatabase();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("ChangeUpdateTaskStatus exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Runs OnSessionFinished for a session that is already idle but whose HistoryUpdated flag
        /// is still false, for example when an earlier history write threw before it could set the
        /// flag.
        /// </summary>
        public void WriteHistoryAfterRestart()
        {
            if (_UpdateTaskListInfo?.Stage == UpdateTaskStage.idle.ToString() && _UpdateTaskListInfo.UpdateStatusList != null && !_UpdateTaskListInfo.HistoryUpdated)
            {
                OnSessionFinished();
            }
        }

        /// <summary>
        /// For a terminal target status, first makes sure DataBase holds a usable install date.
        /// Then it applies the status if IsCanChangeStatus allows it, ends the session when no item
        /// is pending any more, saves, and checks for the toast unless IsRebootUpdate is true.
        /// </summary>
        public void ChangeUpdateTaskStatus(string PackageId, UpdateTaskStatus Status, bool IsRebootUpdate = false)
        {
            try
            {
                tvsuLogger.Info("ChangeUpdateTaskStatus packageid:" + PackageId + ", update status:" + Status.ToString());

                // Pending target statuses skip the install-date step entirely.
                if (!IsPendingStatus(Status.ToString()))
                {
                    Dictionary<string, Tvsu.Beans.Update> dict = new Dictionary<string, Tvsu.Beans.Update>();
                    Dictionary<Tvsu.Beans.Update, string> updateDescriptor = new Dictionary<Tvsu.Beans.Update, string>();
                    PluginDataBase.Instance.GetPluginDataBase(ref dict, ref updateDescriptor);
                    Update updItem = null;
                    if (dict.ContainsKey(PackageId))
                    {
                        updItem = dict[PackageId];

                        if (updItem != null)
                        {
                            Update installDateUpd = DataBase.Instance.GetUpdate(updItem);
                            // An install date of zero or below is replaced with the current time
                            // and written through ChangeInstallDate twice, once with each flag
                            // value.
                            if (installDateUpd != null && installDateUpd.InstallDate <= 0)
                            {
                                tvsuLogger.Info("ChangeUpdateTaskStatus installdate is not valid, packageid:" + PackageId + ", update status:" + Status.ToString());
                                installDateUpd.InstallDate = DateTime.Now.Ticks;
                                DataBase.Instance.ChangeInstallDate(installDateUpd, false);
                                DataBase.Instance.ChangeInstallDate(installDateUpd, true);
                            }
                        }
                    }
                }

                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                    {
                        if (update.PackageID.Equals(PackageId))
                        {
                            // Only the first item with a matching id is looked at. If the change
                            // is refused, the loop still ends, and the pending scan and the save
                            // below still run.
                            if (IsCanChangeStatus(update.Status, Status.ToString()))
                            {
                                update.Status = Status.ToString();
                            }
                            else
                            {
                                break;
                            }                            
                            
                            break;
                        }
                    }

                    // A single pending item, including pendingdetectinstall, keeps the stage as it
                    // is.
                    bool notFoundAnyPendingStatus = true;
                    foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                    {
                        
                        if (IsPendingStatus(update.Status))
                        {
                            notFoundAnyPendingStatus = false;
                            break;
                        }
                    }

                    if (notFoundAnyPendingStatus)
                    {
                        _UpdateTaskListInfo.Stage = UpdateTaskStage.idle.ToString();
                        // OnSessionFinished runs before the save below and also saves by itself
                        // through SetInstallTimeInXml and SetHistoryUpdated.
                        OnSessionFinished();
                    }

                    this.SaveUpdteTaskListDatabase();
                    // Reboot-update callers pass true here to skip the toast check.
                    if (!IsRebootUpdate)
                    {
                        CheckAndNotify();
                    }                    

                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("ChangeUpdateTaskStatus exception!" + ex.Message);
            }
        }

        /// <summary>
        /// A pending status can move to any status, and a terminal status can move to another
        /// terminal one. For example, downloading to installed gives true, installfailed to
        /// installed gives true, and installed to downloading gives false.
        /// </summary>
        public bool IsCanChangeStatus(string preStatus, string curStatus)
        {
            if (IsPendingStatus(preStatus))
            {
                return true;
            }
            else
            {
                if (!IsPendingStatus(preStatus) && !IsPendingStatus(curStatus))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drops an idle session first. If a non-idle session is still loaded, nothing changes, so
        /// an unfinished session survives a new scheduler search.
        /// </summary>
        public void CreatUpateTaskListBeforeSchedulerSearch(bool isFirstTimeScheduler)
        {
            try
            {
                DeleteUpdateTaskListIfIsIdle();
                if (_UpdateTaskListInfo == null)
                {
                    _UpdateTaskListInfo = new UpateTaskListInfo();
                    _UpdateTaskListInfo.CreateTime = DateTime.Now.ToString();
                    // Stored in lowercase so that IsFirstTimeScheduler's comparison with "true"
                    // matches.
                    _UpdateTaskListInfo.IsFirstTimeScheduler = isFirstTimeScheduler.ToString().ToLower();
                    _UpdateTaskListInfo.LaunchMode = MetricEventFactory.LaunchMode;
                    _UpdateTaskListInfo.CheckNotifyFlag = "false";
                    _UpdateTaskListInfo.Stage = UpdateTaskStage.checking.ToString();
                    this.SaveUpdteTaskListDatabase();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("CreatUpateTaskListBeforeSchedulerSearch exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Same guard as the scheduler variant. This session starts in cmdchecking, records the
        /// calling app name used by CurrentAppName, and sets IsLaunchVantage false.
        /// </summary>
        public void CreatUpateTaskListBeforeCmdAutoUpdate(string appName)
        {
            try
            {
                DeleteUpdateTaskListIfIsIdle();
                if (_UpdateTaskListInfo == null)
                {
                    _UpdateTaskListInfo = new UpateTaskListInfo();
                    _UpdateTaskListInfo.CreateTime = DateTime.Now.ToString();
                    _UpdateTaskListInfo.LaunchMode = MetricEventFactory.LaunchMode;
                    _UpdateTaskListInfo.CheckNotifyFlag = "false";
                    _UpdateTaskListInfo.AppName = appName;
                    _UpdateTaskListInfo.IsLaunchVantage = false;
                    _UpdateTaskListInfo.Stage = UpdateTaskStage.cmdchecking.ToString();
                    this.SaveUpdteTaskListDatabase();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("CreatUpateTaskListBeforeCmdAutoUpdate exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the install metric for one package and sends it with the session's launch mode,
        /// then marks the item as recorded. Any exception, such as a return code that cannot be
        /// converted to a number, is logged, and the item stays unrecorded.
        /// </summary>
        private void SendInstallMetrics(Upd update, string installTime,string status, string returnCode, string installerExecuted, string installResultDescription, string installDate)
        {
            try
            {
                MetricEventFactory.InstallUpdateEventTaskParams systemUpdateTaskParams = new MetricEventFactory.InstallUpdateEventTaskParams();
                systemUpdateTaskParams.RepoType = MetricEventFactory.RepositoryType;
                systemUpdateTaskParams.IsLoggedIn = EnvironmentManager.IsLIDLoggedIn;
                systemUpdateTaskParams.UpdateId = update.Package.Id;
                systemUpdateTaskParams.UpdateName = update.Title;
                systemUpdateTaskParams.UpdateSeverity = update.Package.Severity.Type.ToString();

                string version = update.GetDetectVersion();
                // An empty detected version is reported as "0".
                systemUpdateTaskParams.OldVersion = (string.Empty == version) ? "0" : version;
                systemUpdateTaskParams.NewVersion = update.Package.Version;

                // The privilege level is filled only when the administrator-check function is
                // available; otherwise it keeps its default.
                if (Common.telrevex_util.DllImportWrapper.IsCurrentLoggedUserAdministratorFunc != null)
                {
                    systemUpdateTaskParams.PrivLevel = Common.telrevex_util.DllImportWrapper.IsCurrentLoggedUserAdministratorFunc() ? MetricEventFactory.Constants.PrivLevel.admin.ToString() : MetricEventFactory.Constants.PrivLevel.user.ToString();
                }

                systemUpdateTaskParams.InstallerExecuted = installerExecuted;
                systemUpdateTaskParams.VantageVersion = EnvironmentManager.CurrentUapVersion;
                systemUpdateTaskParams.IsPreloadedSystem = EnvironmentManager.IsPreloadSystem;                
                systemUpdateTaskParams.InstallDate = installDate;

                string installResult = string.Empty;
                string installResultDesc = string.Empty;
                // canceled maps to Canceled, installed to Success, and installfailed to
                // "Failure-rc=N", or to "Canceled-rcCancel=N" when MatchCancelCondition accepts
                // the code. For example, returnCode "5" gives "Failure-rc=5" unless that condition
                // matches. Any other status sends an empty result.
                if (status == UpdateTaskStatus.canceled.ToString())
                {
                    installResult = MetricEventFactory.Constants.TaskResult.Canceled.ToString();
                }
                else if (status == UpdateTaskStatus.installed.ToString())
                {
                    installResult = MetricEventFactory.Constants.TaskResult.Success.ToString();
                }
                else if (status == UpdateTaskStatus.installfailed.ToString())
                {
                    int error = 0;
                    error = Convert.ToInt32(returnCode);                   
                    installResult = MetricEventFactory.Constants.TaskResult.Failure.ToString() + "-rc=" + error.ToString();
                    if (PackageInstallerProcess.MatchCancelCondition(error,update))
                    {
                        installResult = MetricEventFactory.Constants.TaskResult.Canceled.ToString() + "-rcCancel=" + error.ToString();
                    }                   
                    // The install result description is sent only for failed installs; other
                    // results send an empty description.
                    installResultDesc = installResultDescription;
                }
                else if (status == UpdateTaskStatus.IgnoredDueToACNotPlugged.ToString())
                {
                    installResult = MetricEventFactory.Constants.TaskResult.IgnoredDueToACNotPlugged.ToString();
                }

                // Uses the launch mode stored in the session, or the current factory value when
                // the session has none.
                NewMetricCollection.InstallUpdate(!string.IsNullOrEmpty(_UpdateTaskListInfo?.LaunchMode) ? _UpdateTaskListInfo?.LaunchMode : MetricEventFactory.LaunchMode, systemUpdateTaskParams, installTime, installResult, installResultDesc);

                this.FinishRecordingMetric(update.Package.Id);
                tvsuLogger.Info("SendInstallMetrics packaged = " + update.Package.Id + ", install status = " + status + ",installResult=" + installResult + " installTime = " + installTime + "，installerExecuted = " + installerExecuted + ", installResultDescription = " + installResultDescription + "!");

            }
            catch (Exception ex)
            {
                tvsuLogger.Info("SendInstallMetrics exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Acts only when packageID equals a non-empty dock package id. Failure statuses write
        /// "Failed", installed writes "Success" and refreshes the dock's WMI device and info
        /// records, and any other status writes nothing. installDate is in ticks, as stored by the
        /// other methods.
        /// </summary>
        private void UpdateWMIDockInfo(string packageID, string status, long installDate, string returnCode)
        {
            string dockPackageId = DockManagerWMIHelper.Instance.GetDockPackageID();
            tvsuLogger.Info("UpdateWMIDockInfo enter packageID" + packageID + ", dockPackageId=" + dockPackageId + "!");
            if (packageID == dockPackageId && !string.IsNullOrEmpty(dockPackageId))
            {
                try
                {
                    if (status == UpdateTaskStatus.downloadfailed.ToString()
                        || status == UpdateTaskStatus.installfailed.ToString()
                        || status == UpdateTaskStatus.canceled.ToString()
                        || status == UpdateTaskStatus.IgnoredDueToACNotPlugged.ToString())
                    {
                        // canceled and IgnoredDueToACNotPlugged are reported to the dock WMI
                        // record as failures, just like download and install failures.
                        DockManagerWMIHelper.Instance.Update("Failed",
                            returnCode,
                            (new DateTime(installDate)).ToString());
                    }
                    else if (status == UpdateTaskStatus.installed.ToString())
                    {
                        DockManagerWMIHelper.Instance.Update("Success",
                            returnCode,
                            (new DateTime(installDate)).ToString());
                        // update dock device and info
                        string deviceId = DockManagerWMIHelper.Instance.GetDockID();
                        if (!string.IsNullOrEmpty(deviceId))
                        {
                            // The device record is found by the dock id; its firmware version
                            // becomes the new version and its available version is cleared, so it
                            // no longer shows a pending update.
                            CrudWMIRepository<DockDevice> deviceRepository = new CrudWMIRepository<DockDevice>();
                            DockDevice dockDevice = deviceRepository.FindById(deviceId);
                            tvsuLogger.Info("find dockid dockID " + dockDevice?.DockId + "!");
                            if (dockDevice != null && !string.IsNullOrEmpty(dockDevice.DockId))
                            {
                                dockDevice.FWVersion = DockManagerWMIHelper.Instance.GetNewVersion();
                                dockDevice.AvailableFWVersion = string.Empty;
                                tvsuLogger.Info("dock device new version = " + dockDevice.FWVersion + "!");
                                deviceRepository.Save(dockDevice);
                            }

                            tvsuLogger.Info("UpdateDockInfoWMIInfoByDockId, dockID = " + deviceId + ", UpdateDate=" + (new DateTime(installDate)).ToString() + "!");
                            CrudWMIRepository<DockInfo> infoRepository = new CrudWMIRepository<DockInfo>();
                            DockInfo dockInfo = infoRepository.FindById(deviceId);
                            // The info record gets the same version fields, plus the install date
                            // as the last update time and the latest-firmware flag.
                            if (dockInfo != null && !string.IsNullOrEmpty(dockInfo.DockId))
                            {
                                dockInfo.AvailableFWVersion = string.Empty;
                                dockInfo.FWVersion = DockManagerWMIHelper.Instance.GetNewVersion();
                                dockInfo.LastUpdateOn = (new DateTime(installDate)).ToString();
                                dockInfo.LatestFirmwareFlag = true;
                                infoRepository.Save(dockInfo);
                            }
                        }

                        // The helper is cleared only after a success; a failure leaves its dock
                        // state in place.
                        DockManagerWMIHelper.Instance.Clear();
                    }
                }
                catch (Exception ex)
                {
                    tvsuLogger.Info("UpdateWMIDockInfo exception!" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Resets the XML install time and then walks every finished item. For each item found in
        /// the plugin data it fills in the date and hardware id, updates dock WMI, records history
        /// by status, and sends metrics that were not yet recorded. It then exports history and
        /// sets HistoryUpdated. An exception inside the loop skips the remaining items and leaves
        /// HistoryUpdated false.
        /// </summary>
        private void OnSessionFinished()
        {
            tvsuLogger.Info("session finished, start to write histroy");
            this.SetInstallTimeInXml(DateTime.MinValue);

            // Reads the finished items through the singleton, which is this same object whenever
            // the class is used through Instance.
            List<UpdateStatusItem> aryList = Instance.GetFinishedUpdateList();

            Dictionary<string, Tvsu.Beans.Update> dict = new Dictionary<string, Tvsu.Beans.Update>();
            Dictionary<Tvsu.Beans.Update, string> updateDescriptor = new Dictionary<Tvsu.Beans.Update, string>();

            PluginDataBase.Instance.GetPluginDataBase(ref dict, ref updateDescriptor);
            UpdateHistoryManager manager = new UpdateHistoryManager();

            try
            {
                foreach (var update in aryList)
                {
                    if (dict.ContainsKey(update.PackageID))
                    {
                        Update upd = dict[update.PackageID];

                        try
                        {
                            Update pluginUpdate = DataBase.Instance.GetUpdate(upd);
                            // Every item here is already finished, so a missing install date is
                            // set to now; the change is made only on the copy fetched from
                            // DataBase, not saved back.
                            if (pluginUpdate.InstallDate <= 0 && !IsPendingStatus(update.Status))
                            {
                                // workaround to fix null install date
                                pluginUpdate.InstallDate = DateTime.Now.Ticks;                                
                            }
                            upd.InstallDate = pluginUpdate.InstallDate;
                            upd.HardwareId = pluginUpdate.HardwareId;
                        }
                        catch(Exception ex)
                        {
                            tvsuLogger.Info("exception when trying to fetch install date. message=" + ex.Message);
                        }
                        
                        UpdateWMIDockInfo(update.PackageID, update.Status, upd.InstallDate, update.ReturnCode);

                        // The "s" format gives a sortable local timestamp of the form
                        // yyyy-MM-ddTHH:mm:ss for the metric.
                        string installDate = new DateTime(upd.InstallDate).ToString("s");

                        if (update.Status == UpdateTaskStatus.canceled.ToString())
                        {
                            UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(upd, UpdateStatus.CANCELED);
                            manager.SaveUpdateHistory(upd, "Canceled", "");
                            if (update.MetricsRecorded != "true")
                            {
                                SendInstallMetrics(upd, update.InstallTime, update.Status, update.ReturnCode, update.InstallerExecuted, update.InstallResultDescription, installDate);
                            }
                        }
                        else if (update.Status == UpdateTaskStatus.downloadfailed.ToString())
                        {
                            // A download failure is recorded with the reason
                            // "InstallerFileNotExist" when any installer file is missing locally.
                            // No install metric is sent for download failures.
                            bool isInstallerNotExist = false;
                            foreach (Telrevex.FileDownloader.FileToDownloadBean installer in upd.GetInstallerFiles())
                            {
                                if (!File.Exists(installer.LocalPath))
                                {
                                    isInstallerNotExist = true;
                                    break;
                                }
                            }
                            UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(upd, UpdateStatus.DOWNLOAD_FAILED);
                            manager.SaveUpdateHistory(upd, "DownloadFailed", isInstallerNotExist? "InstallerFileNotExist" : "");
                        }
                        else if (update.Status == UpdateTaskStatus.installed.ToString())
                        {
                            UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(upd, UpdateStatus.INSTALL_SUCCESSFUL);
                            manager.SaveUpdateHistory(upd, "InstallSuccess", "");
                            if (update.MetricsRecorded != "true")
                            {
                                SendInstallMetrics(upd, update.InstallTime, update.Status, update.ReturnCode, update.InstallerExecuted, update.InstallResultDescription, installDate);
                            }
                        }
                        else if (update.Status == UpdateTaskStatus.installfailed.ToString())
                        {
                            // Only installer files that exist are checked. One that fails its CRC,
                            // or that the environment marks as CRC-failed, adds the mismatch
                            // reason to the history entry.
                            bool isInstallerCrcNotMatch = false;
                            foreach (Telrevex.FileDownloader.FileToDownloadBean installer in upd.GetInstallerFiles())
                            {
                                if (File.Exists(installer.LocalPath))
                                {
                                    if ((!Telrevex.Util.StringUtil.CheckFileCRC(installer.LocalPath, installer.CRC)) || Telrevex.Util.EnvironmentUtilities.IsCrcFailedFile(installer.LocalPath))
                                    {
                                        isInstallerCrcNotMatch = true;
                                        break;
                                    }
                                }
                            }
                            UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(upd, UpdateStatus.INSTALL_FAILED);
                            manager.SaveUpdateHistory(upd, "InstallFailed", isInstallerCrcNotMatch ? "InsatllerFileCrcNotMatch" : "");
                            if (update.MetricsRecorded != "true")
                            {
                                SendInstallMetrics(upd, update.InstallTime, update.Status, update.ReturnCode, update.InstallerExecuted, update.InstallResultDescription, installDate);
                            }
                        }
                        else if (update.Status == UpdateTaskStatus.IgnoredDueToACNotPlugged.ToString())
                        {
                            // AC-not-plugged items are stored as canceled in history, while their
                            // metric carries its own result value.
                            UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(upd, UpdateStatus.CANCELED);
                            manager.SaveUpdateHistory(upd, "Canceled", "");
                            if (update.MetricsRecorded != "true")
                            {
                                SendInstallMetrics(upd, update.InstallTime, update.Status, update.ReturnCode, update.InstallerExecuted, update.InstallResultDescription, installDate);
                            }
                        }
                    }

                    // Logged for every finished item, including items missing from the plugin
                    // data, which get no history entry.
                    tvsuLogger.Info("package " + update.PackageID + " has been writen to histroy, status is " + update.Status);
                }

                if (Telrevex.Util.EnvironmentUtilities.IsVantageLEInstalled())
                {
                    manager.ExportUpdateHistoryToWmi();
                }

                SetHistoryUpdated(true);
            }
            catch (Exception)
            {
                tvsuLogger.Info("exception when trying to write update result to histroy");
            }
        }

        /// <summary>
        /// Same idle guard as the other creators. This session stores the session id and starts in
        /// manualchecking, and does not set CheckNotifyFlag.
        /// </summary>
        public void CreatUpateTaskListBeforeManualSearch(uint sessionId)
        {
            try
            {
                DeleteUpdateTaskListIfIsIdle();
                if (_UpdateTaskListInfo == null)
                {
                    _UpdateTaskListInfo = new UpateTaskListInfo();
                    _UpdateTaskListInfo.CreateTime = DateTime.Now.ToString();
                    _UpdateTaskListInfo.SessionId = sessionId.ToString();
                    _UpdateTaskListInfo.LaunchMode = MetricEventFactory.LaunchMode;
                    _UpdateTaskListInfo.Stage = UpdateTaskStage.manualchecking.ToString();
                    this.SaveUpdteTaskListDatabase();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("CreatUpateTaskListBeforeManualSearch exception!" + ex.Message);
            }
        }

        /// <summary>
        /// A dock session starts in checking with IsLaunchVantage false and no status list until
        /// downloads are queued.
        /// </summary>
        public void CreateUpdateTaskListBeforeDockUpdate()
        {
            try
            {
                DeleteUpdateTaskListIfIsIdle();
                if (_UpdateTaskListInfo == null)
                {
                    _UpdateTaskListInfo = new UpateTaskListInfo();
                    _UpdateTaskListInfo.CreateTime = DateTime.Now.ToString();
                    _UpdateTaskListInfo.LaunchMode = MetricEventFactory.LaunchMode;
                    _UpdateTaskListInfo.Stage = UpdateTaskStage.checking.ToString();
                    _UpdateTaskListInfo.IsLaunchVantage = false;
                    this.SaveUpdteTaskListDatabase();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("CreateUpdateTaskListBeforeDockUpdate exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Reuses a non-idle session left by a checking stage, and moves any session to
        /// downloading. The status list is built only when none exists, so a second call keeps the
        /// earlier list and ignores the new updatelist.
        /// </summary>
        public void CreateUpdateTaskListBeforeDownloadAndInstall(Upd[] updatelist, uint sessionId, string appName = null, bool isLaunchVantage = true)
        {
            try
            {
                DeleteUpdateTaskListIfIsIdle();
                if (_UpdateTaskListInfo == null)
                {
                    _UpdateTaskListInfo = new UpateTaskListInfo();
                    _UpdateTaskListInfo.CreateTime = DateTime.Now.ToString();
                    _UpdateTaskListInfo.CheckNotifyFlag = "false";
                    _UpdateTaskListInfo.LaunchMode = MetricEventFactory.LaunchMode;
                    _UpdateTaskListInfo.AppName = appName;
                    _UpdateTaskListInfo.IsLaunchVantage = isLaunchVantage;
                    _UpdateTaskListInfo.SessionId = sessionId.ToString();
                }
                _UpdateTaskListInfo.Stage = UpdateTaskStage.downloading.ToString();
                if (updatelist != null && updatelist.Length > 0)
                {
                    if (_UpdateTaskListInfo.UpdateStatusList == null)
                    {
                        ArrayList arrList = new ArrayList();
                        foreach (var update in updatelist)
                        {
                            UpdateStatusItem item = new UpdateStatusItem();
                            item.PackageID = update.Package.Id;
                            if (item.Status != UpdateStatus.CANCELED.ToString())
                            {
                                // On a new item this condition holds, so every package starts as
                                // pendingdownload.
                                item.Status = UpdateTaskStatus.pendingdownload.ToString();
                            }
                            arrList.Add(item);
                        }
                        _UpdateTaskListInfo.UpdateStatusList = arrList.ToArray(typeof(UpdateStatusItem)) as UpdateStatusItem[];
                    }
                }
                // Saved even when updatelist is null or empty; in that case only the stage change
                // is written.
                this.SaveUpdteTaskListDatabase();
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("CreateUpdateTaskListBeforeDownloadAndInstall exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Drops every status item but leaves the stage untouched.
        /// </summary>
        public void ClearUpdateStatusList()
        {
            if (_UpdateTaskListInfo?.UpdateStatusList != null)
            {
                _UpdateTaskListInfo.UpdateStatusList = null;
                SaveUpdteTaskListDatabase();
            }
        }

        /// <summary>
        /// Expects a loaded session: the field is used without a null check.
        /// </summary>
        public void SetHistoryUpdated(bool historyUpdated)
        {
            _UpdateTaskListInfo.HistoryUpdated = historyUpdated;
            SaveUpdteTaskListDatabase();
        }

        /// <summary>
        /// Removes the listed package ids, stores an empty result as null, and ends the session
        /// when nothing pending remains. For example, [A downloading, B installed] with removelist
        /// [A] leaves [B], so the stage goes idle and B is written to history.
        /// </summary>
        public void UpdateUpdateTaskListByRemovelist(string[] removelist)
        {
            try
            {
                if (_UpdateTaskListInfo?.UpdateStatusList != null)
                {
                    ArrayList arrList = new ArrayList();
                    foreach (UpdateStatusItem item in _UpdateTaskListInfo.UpdateStatusList)
                    {
                        if (!removelist.Contains(item.PackageID))
                        {
                            arrList.Add(item);
                        }
                    }
                    _UpdateTaskListInfo.UpdateStatusList = (arrList.Count == 0) ? null : (arrList.ToArray(typeof(UpdateStatusItem)) as UpdateStatusItem[]);

                    bool notFoundAnyPendingStatus = true;
                    if (_UpdateTaskListInfo.UpdateStatusList != null)
                    {
                        foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                        {

                            if (IsPendingStatus(update.Status))
                            {
                                notFoundAnyPendingStatus = false;
                                break;
                            }
                        }
                    }


                    if (notFoundAnyPendingStatus)
                    {
                        _UpdateTaskListInfo.Stage = UpdateTaskStage.idle.ToString();
                        OnSessionFinished();
                    }

                    this.SaveUpdteTaskListDatabase();
                    // When the dock package is among the removed ids, the dock helper is cleared
                    // so its state does not outlive the removed item.
                    if (removelist.Contains(DockManagerWMIHelper.Instance.GetDockPackageID()))
                    {
                        DockManagerWMIHelper.Instance.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("UpdateUpdateTaskListByRemovelist exception!" + ex.Message);
            }
        }

        /// <summary>
        /// True when the session's CreateTime is more than three days old. CreateTime is then reset
        /// to now, so further calls return false for another three days. For example, a session
        /// created four days ago returns true once. A time that cannot be parsed is logged and
        /// gives false.
        /// </summary>
        public bool NeedToRefreshUpdateList()
        {
            bool needToRefresh = false;
            try
            {
                string createTime = GetCreateTimeString();
                if (!string.IsNullOrEmpty(createTime))
                {
                    DateTime currentTime = DateTime.Now;
                    // The time was written with DateTime.ToString and is read back with
                    // DateTime.Parse, both in the current culture.
                    if ((currentTime - DateTime.Parse(createTime)).TotalDays > 3)
                    {
                        needToRefresh = true;
                        _UpdateTaskListInfo.CreateTime = currentTime.ToString();
                        this.SaveUpdteTaskListDatabase();
                    }
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("NeedToRefreshUpdateList exception!" + ex.Message);
            }

            return needToRefresh;
        }

        public string GetCreateTimeString()
        {
            string createTimeString = string.Empty;
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    createTimeString = _UpdateTaskListInfo.CreateTime;
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("GetCreateTimeString exception!" + ex.Message);
            }

            return createTimeString;
        }

        /// <summary>
        /// Setting idle runs OnSessionFinished before the save, so history is written as part of
        /// the stage change.
        /// </summary>
        public void SetUpdateTaskStage(UpdateTaskStage stage)
        {
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    _UpdateTaskListInfo.Stage = stage.ToString();
                    if (_UpdateTaskListInfo.Stage == UpdateTaskStage.idle.ToString())
                    {
                        OnSessionFinished();
                    }
                    this.SaveUpdteTaskListDatabase();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("SetUpdateTaskStage exception!" + ex.Message);
            }
        }

        /// <summary>
        /// With no session, reports "idle", so callers treat the absence of a file as a finished
        /// session.
        /// </summary>
        public string GetUpdateTaskStage()
        {
            string stage = string.Empty;
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    stage = _UpdateTaskListInfo.Stage;
                }
                else
                {
                    stage = UpdateTaskStage.idle.ToString();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("GetUpdateTaskStage exception!" + ex.Message);
            }

            return stage;
        }

        public string GetUpdateTaskSessionId()
        {
            string sessionId = string.Empty;
            if (_UpdateTaskListInfo != null)
            {
                sessionId = _UpdateTaskListInfo.SessionId;
            }

            return sessionId;
        }

        /// <summary>
        /// Returns null when no session exists, which makes CurrentAppName use its fallback.
        /// </summary>
        public string GetUpdateTaskAppName()
        {
            string appName = null;
            if (_UpdateTaskListInfo != null)
            {
                appName = _UpdateTaskListInfo.AppName;
            }

            return appName;
        }


        public string GetLaunchMode()
        {
            string launchMode = null;
            if (_UpdateTaskListInfo != null)
            {
                launchMode = _UpdateTaskListInfo.LaunchMode;
            }

            return launchMode;
        }
        public void SetUpdateTaskSessionId(uint sessionId)
        {
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    _UpdateTaskListInfo.SessionId = sessionId.ToString();
                    this.SaveUpdteTaskListDatabase();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("SetUpdateTaskSessionId exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Lists the ids that still need download or install work; items waiting for reboot
        /// verification are left out. The result is an empty array, never null, when there is no
        /// session or no match.
        /// </summary>
        public string[] GetTaskPendingUpdateList()
        {
            ArrayList arrList = new ArrayList();
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {                    
                    foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                    {
                        if (IsPendingStatusExcludePendingDetectInstall(update.Status))
                        {
                            arrList.Add(update.PackageID);
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("GetTaskPendingUpdateList exception!" + ex.Message);
            }

            return arrList.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// Returns the items with a terminal status, in list order; OnSessionFinished reads from
        /// this list.
        /// </summary>
        public List<UpdateStatusItem> GetFinishedUpdateList()
        {
            List<UpdateStatusItem> aryList = new List<UpdateStatusItem>();
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                    {
                        if (!IsPendingStatus(update.Status))
                        {
                            aryList.Add(update);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("GetFinishedUpdateList exception!" + ex.Message);
            }

            return aryList;
        }

        /// <summary>
        /// Returns the session's own array, not a copy, so changes made by a caller show up in
        /// memory but reach the file only on the next save.
        /// </summary>
        public UpdateStatusItem[] GetUpdateStatusList()
        {
            UpdateStatusItem[] updateStatusItems = null;
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    updateStatusItems = _UpdateTaskListInfo.UpdateStatusList;
                }                
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("GetUpdateStatusList exception!" + ex.Message);
            }

            return updateStatusItems;
        }

        public void SetCheckForUpdatesResult(CheckForUpdatesResult checkForUpdatesResult)
        {
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    // Saved at once, so the check result survives a restart together with the rest
                    // of the session.
                    _UpdateTaskListInfo.checkForUpdatesResult = checkForUpdatesResult;
                    this.SaveUpdteTaskListDatabase();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("SetCheckForUpdatesResult exception!" + ex.Message);
            }

        }
        /// <summary>
        /// Null when there is no session or no stored result.
        /// </summary>
        public CheckForUpdatesResult GetCheckForUpdatesResult()
        {
            CheckForUpdatesResult checkForUpdatesResult = null;
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.checkForUpdatesResult != null)
                {
                    checkForUpdatesResult = _UpdateTaskListInfo.checkForUpdatesResult;
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("GetCheckForUpdatesResult exception!" + ex.Message);
            }

            return checkForUpdatesResult;
        }

        /// <summary>
        /// Calls Init on the session and then drops it; the file on disk is not touched here.
        /// </summary>
        public void InitUpdateTaskList()
        {
            if (_UpdateTaskListInfo != null)
            {
                _UpdateTaskListInfo.Init();
                _UpdateTaskListInfo = null;
            }
        }
        /// <summary>
        /// An existing file with an idle session is deleted and the in-memory session dropped. A
        /// file with a non-idle session is kept. With no file, only the in-memory session is
        /// dropped. The Create* methods depend on this to decide whether to start fresh.
        /// </summary>
        public void DeleteUpdateTaskListIfIsIdle()
        {
            try
            {
                if (File.Exists(UpdateTaskListXmlPath))
                {
                      if (UpdateTaskStage.idle.ToString() == _UpdateTaskListInfo.Stage)
                      {
                        InitUpdateTaskList();
                        File.Delete(UpdateTaskListXmlPath);
                      }
                }
                else
                {
                    InitUpdateTaskList();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("DeleteUpdateTaskListWhenComplete exception!" + ex.Message);
            }
        }

        /// <summary>
        /// True only when the stored value is exactly "true".
        /// </summary>
        public bool IsFirstTimeScheduler()
        {
            bool isFirstTimeScheduler = false;
            try
            {
                if (_UpdateTaskListInfo != null && "true" == _UpdateTaskListInfo.IsFirstTimeScheduler)
                {
                    isFirstTimeScheduler = true;
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("IsFirstTimeScheduler exception!" + ex.Message);
            }

            return isFirstTimeScheduler;
        }

        /// <summary>
        /// Returns 0 when there is no session.
        /// </summary>
        public int GetCachedInstallPercent()
        {
            int progressValue = 0;
            try
            {
                if (_UpdateTaskListInfo != null)                
                {
                    progressValue = _UpdateTaskListInfo.CachedInstallPercent;
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("GetCachedInstallPercent exception!" + ex.Message);
            }

            return progressValue;
        }

        /// <summary>
        /// Saved at once, so the cached percent survives a restart of the process.
        /// </summary>
        public void SetCachedInstallPercent(int percent)
        {
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    _UpdateTaskListInfo.CachedInstallPercent = percent;
                    this.SaveUpdteTaskListDatabase();
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("SetCachedInstallPercent exception!" + ex.Message);
            }
        }

        /// <summary>
        /// OnSessionFinished passes DateTime.MinValue here to clear the time for the finished
        /// session.
        /// </summary>
        public void SetInstallTimeInXml(DateTime installTime)
        {
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    _UpdateTaskListInfo.InstallTime = installTime;
                    this.SaveUpdteTaskListDatabase();
                }
                else
                {
                    tvsuLogger.Info("SetInstallTimeInXml: UpdateTaskListInfo is null");
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("SetInstallTimeInXml exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Writes under the key in HKEY_LOCAL_MACHINE; a failure, such as one caused by missing
        /// rights, is only logged.
        /// </summary>
        public void SetInstallTimeInRegistry(DateTime installTime)
        {
            try
            {
                RegistryHelper oRegistryHelper = new RegistryHelper();
                oRegistryHelper.WriteValue(UpateTaskListDataBase.strAddinRegistryKey, InstallTimeKey, installTime);
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("SetInstallTimeInRegistry exception!" + ex.Message);
            }
        }
        /// <summary>
        /// True as soon as any item is pendingdetectinstall. No session, or any exception while
        /// scanning, gives false.
        /// </summary>
        public bool GetRebootNeeded()
        {
            bool needReboot = false;
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                    {

                        if (update.Status == UpdateTaskStatus.pendingdetectinstall.ToString())
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("GetRebootNeeded exception!" + ex.Message);
            }
            return needReboot;
        }

        /// <summary>
        /// DateTime.MinValue when there is no session, which is also the value stored after a
        /// session finishes.
        /// </summary>
        public DateTime GetInstallTimeFromXml()
        {
            DateTime dtInstallTime = DateTime.MinValue;
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    dtInstallTime = _UpdateTaskListInfo.InstallTime;
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("GetInstallTimeFromXml exception!" + ex.Message);
            }
            return dtInstallTime;
        }

        /// <summary>
        /// A missing value, or one that DateTime.TryParse rejects, leaves DateTime.MinValue,
        /// because TryParse sets its output to MinValue on failure.
        /// </summary>
        public DateTime GetInstallTimeFromRegistry()
        {
            DateTime dtInstallTime = DateTime.MinValue;
            try
            {
                RegistryHelper oRegistryHelper = new RegistryHelper();
                String strInstallTime = oRegistryHelper.QueryValue(UpateTaskListDataBase.strAddinRegistryKey, InstallTimeKey);
                if (strInstallTime != null)
                {
                    DateTime.TryParse(strInstallTime, out dtInstallTime);
                }
            }
            catch (Exception ex)
            {
                tvsuLogger.Info("GetInstallTimeFromRegistry exception!" + ex.Message);
            }
            return dtInstallTime;
        }

        /// <summary>
        /// Defaults to true when there is no session; only the cmd and dock creators, or an
        /// explicit argument, store false.
        /// </summary>
        public bool GetIsLaunchVantage()
        {
            bool isLaunch = true;
            if (_UpdateTaskListInfo != null)
            {
                isLaunch = _UpdateTaskListInfo.IsLaunchVantage;
            }
            return isLaunch;
        }
    }
}
