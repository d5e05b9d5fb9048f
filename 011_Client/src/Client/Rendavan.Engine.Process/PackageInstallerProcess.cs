/*
 * Installs the updates requested in a session one at a time and records each outcome in the update
 * database, the update task list and the update history. PreProcess copies and orders the
 * requested updates, keeps their original order in tempUpds and marks them pending. Start then
 * flags updates whose installer files are missing or fail their CRC, marks deferred ones, and runs
 * InstallNewUpdates, which calls an installer per update and in most cases confirms the result by
 * install detection. When a package fails or is cancelled, its coreq and child updates still
 * pending are marked failed through UpdateChildPackages and CancelUpdateTree, and a package with a
 * forced or shutdown reboot can mark the remaining updates for after the restart and register a
 * startup command. PostProcess re-detects updates left in PICK_LIST status and hands the requested
 * and deferred updates back as the session response; all three calls share fields set in
 * PreProcess, so they depend on running in that order.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Tvsu.Beans;
using Tvsu.Coreq;
using Tvsu.Egather;
using Tvsu.ETW;
using Tvsu.Gur;
using Tvsu.Sdk.Event;
using Tvsu.UNC_Authenticator;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.FileDownloader;
using Telrevex.UNC_Authenticator;
using Telrevex.Util;
using Telrevex.Util.Log;
using Tvsu.Environment;
using XmlPackageProcessor = Telrevex.XmlPackageProcessor;

namespace Tvsu.Engine.Process
{
    /// <summary>
    /// PackageInstaller process class
    /// It is responssible of installing new updates on the local computer
    /// </summary>
    public class PackageInstallerProcess : AbstractProcess
    {
        /// <summary>
        /// Porgress made before installing updates
        /// </summary>
        private int progressBeforeInstalling = 0;
        /// <summary>
        /// Logger
        /// </summary>
        private static TvsuLogger logger = TvsuLogger.Instance;
        /// <summary>
        /// Flag to know if currents process was cancelled
        /// </summary>
        private bool CANCELED = false;
        /// <summary>
        /// List of updates to install
        /// </summary>
        private ArrayList InstallUpdates;
        /// <summary>
        /// List of updates deferered
        /// </summary>
        private ArrayList DeferredUpdates;
        /// <summary>
        /// Total number of updates that must be installed
        /// </summary>
        private int totalInstall;
        /// <summary>
        /// Database reference
        /// </summary>
        private DataBase database;
        /// <summary>
        /// UpdateTask List database reference
        /// </summary>
        private UpateTaskListDataBase updatetasklistdatabase;
        /// <summary>
        /// Name of the update currently being installed
        /// </summary>
        private String currentUpdateName;

        private const Boolean FILE_DO_NOT_EXIST = false;

        /// <summary>
        /// Full path of the machine-wide Run key, including the hive name as Registry.SetValue
        /// expects; CleanRegistry deletes the same value through RegistryUtilities with the hive
        /// passed separately.
        /// </summary>
        private static readonly string RUN_ONCE = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\\";
        /// <summary>
        /// Name of the registry value written by WriteInRegistry and removed by CleanRegistry; both
        /// calls use this one constant so they address the same value.
        /// </summary>
        private static readonly string CONTINUE_AFTER_REBOOT = "ContinueAfterReboot";
        /// <summary>
        /// Tail of the startup command: WriteInRegistry prefixes an opening quote and the install
        /// directory, so this string supplies the executable name, the closing quote and the
        /// arguments. The directory is concatenated without adding a separator.
        /// </summary>
        private static readonly string RENDAVAN = "Rendavan.exe\" CONTINUEINSTALL SHOWGUI";
        /// <summary>
        /// Installer for the update being processed; InstallNewUpdates sets it per update and
        /// clears it in its finally block, and the progress getter reads its Progress, treating
        /// null as 0.
        /// </summary>
        private GenericPackageInstaller.GenericPackageInstaller currentInstaller;
        /// <summary>
        /// Requested updates in the order they arrived, captured in PreProcess before any
        /// reordering; PostProcess walks this array and returns it in the session response.
        /// </summary>
        private Update[] tempUpds;

        /// <summary>
        /// PackageInstallerProcess constructor
        /// </summary>
        public PackageInstallerProcess() { }

        /// <summary>
        /// Get event with information about process progress
        /// </summary>
        public override IEvent progress
        {
            // Builds a new event on each read. The bar gives each finished update an 80/N share,
            // adds the current installer's progress divided by N, and adds the fixed steps in
            // progressBeforeInstalling. Example with N = 4, the second update running
            // (totalInstall 2) at 50 percent and progressBeforeInstalling 10: 20 + 12 + 10 = 42.
            get
            {
                InstallProcessEvent iEvent = new InstallProcessEvent();
                iEvent.CurrentDescriptionInstalling = this.currentUpdateName;
                iEvent.CurrentUpdateInstalled = this.totalInstall;
                // TotalUpdatesToInstall leaves out hidden packages, whereas the progress
                // arithmetic below divides by the full count of InstallUpdates, hidden ones
                // included.
                iEvent.TotalUpdatesToInstall = this.CountUpdateToShow(this.InstallUpdates);
                iEvent.ProcessName = this.ProcessName;
                iEvent.GroupProcessName = this.groupProcessName;
                int installerProgress = currentInstaller == null ? 0 : currentInstaller.Progress;
                if (InstallUpdates != null && InstallUpdates.Count > 0)
                {
                    // Integer division: with 3 updates and the installer at 50, this adds 16.
                    int partialProgress = installerProgress / InstallUpdates.Count;
                    // totalInstall already counts the update in progress, so one is subtracted to
                    // credit only finished ones; with totalInstall 0 nothing is credited.
                    int totalProgress = totalInstall == 0 ? 0 : (int)(((totalInstall - 1) * 80.0) / InstallUpdates.Count);
                    iEvent.Progress = totalProgress + partialProgress + progressBeforeInstalling;
                }
                else
                {
                    // Before PreProcess fills InstallUpdates, or when the list is empty, only the
                    // fixed preparation steps are reported.
                    iEvent.Progress = progressBeforeInstalling;
                }
                Console.WriteLine("+++++++++++++++++++++Progress: " + iEvent.Progress.ToString());
                return iEvent;
            }
        }
        /// <summary>
        /// Get the group process name
        /// </summary>
        public override string GroupProcessName
        {
            get { return this.groupProcessName; }
        }

        /// <summary>
        /// Get the process name
        /// </summary>
        public override string processName
        {
            get { return this.ProcessName; }
        }

        /// <summary>
        /// Fixed names copied into every progress event; the processName property returns
        /// ProcessName and GroupProcessName returns groupProcessName.
        /// </summary>
        private string groupProcessName = "InstallerGroup";
        private string ProcessName = "PackageInstallerProcess";

        /// <summary>
        /// This method is run befora the start of the process
        /// Prepare the update to install and the update to defer
        /// </summary>
        public override void PreProcess()
        {
            // The sub-phase is recorded even when there turns out to be nothing to install.
            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.CallingInstaller);

            // Returns before the database fields are set when the request list exists but is
            // empty; InstallUpdates and DeferredUpdates then stay null, so Start only adds its
            // progress step. A null request list does not return here and is handled by the else
            // branch below.
            if (this.session.UpdateRequest != null && this.session.UpdateRequest.Count <= 0)
            {
                return;
            }

            UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.installing);
            database = Tvsu.Engine.DataBase.Instance;
            updatetasklistdatabase = UpateTaskListDataBase.Instance;
            // progressBeforeInstalling grows by 2 at three points in this method, reaching 6 when
            // it runs to the end; Start and InstallNewUpdates add 2 each, giving 10 before the
            // first installer runs.
            progressBeforeInstalling = progressBeforeInstalling + 2;
            if (this.session.UpdateRequest != null)
            {
                InstallUpdates = new ArrayList(this.session.UpdateRequest);
                // Snapshot taken before reordering, kept for PostProcess.
                this.tempUpds = this.InstallUpdates.ToArray(typeof(Update)) as Update[];

                OrderOfInstallProcessor processor = new OrderOfInstallProcessor();
                // OrderOfInstallProcessor produces the base order; OrderPackage then adjusts where
                // a critical package sits relative to a forced or shutdown reboot package.
                Update[] orderedList = processor.ProcessUpdates(InstallUpdates.ToArray(typeof(Update)) as Update[]);
                
                OrderPackage(ref  orderedList);
                InstallUpdates = new ArrayList(orderedList);

                // Each update to install gets a NotInstalled history entry up front; later steps
                // save further entries with the real outcome.
                Tvsu.UpdateHistory.UpdateHistoryManager uhm = new Tvsu.UpdateHistory.UpdateHistoryManager();
                foreach (Update upd in InstallUpdates)
                {
                    uhm.SaveUpdateHistory(upd, "NotInstalled");
                }

                // The same statuses are logged twice, once in request order and once in install
                // order.
                logger.Logger.Log(Level.TRACE, "Update status in tempUpds as below:");
                foreach (Update upd in tempUpds)
                {
                    logger.Logger.Log(Level.TRACE, "status of " + upd.Id + " is " + upd.Status.ToString());
                }

                logger.Logger.Log(Level.TRACE, "Update status in InstallUpdates as below:");
                foreach (Update upd in InstallUpdates)
                {
                    logger.Logger.Log(Level.TRACE, "status of " + upd.Id + " is " + upd.Status.ToString());
                }
            }
            else
            {
                logger.Logger.Log(Level.TRACE, "No updates to install");
            }
            progressBeforeInstalling = progressBeforeInstalling + 2;
            if (this.session.DeferredUpdates != null)
            {
                // Deferred updates are copied as given; their status only changes in Start through
                // ChangeDeferredStatus.
                DeferredUpdates = new ArrayList(this.session.DeferredUpdates);
            }
            else
            {
                logger.Logger.Log(Level.TRACE, "No updates to defer");
            }
            // Runs after database and updatetasklistdatabase are set, which ChangePendingStatus
            // requires; it persists already failed updates with their dependent trees and marks
            // the rest pending.
            ChangePendingStatus();
            progressBeforeInstalling = progressBeforeInstalling + 2;
        }
        /// <summary>
        /// This method is ran after the execution of the process
        /// </summary>
        public override void PostProcess()
        {
            // Collects the response: the requested updates in original order followed by the
            // deferred ones.
            ArrayList updates = new ArrayList();

            if (this.tempUpds != null)
            {
                if (this.tempUpds.Length != 0)
                {
                    foreach (Update upd in this.tempUpds)
                    {
                        logger.Logger.Log(Level.TRACE, "status of " + upd.Id + " is " + upd.Status.ToString());

                        Tvsu.UpdateHistory.UpdateHistoryManager uhm = new Tvsu.UpdateHistory.UpdateHistoryManager();
                        // Only updates still in PICK_LIST status are re-checked here; updates
                        // already handled by InstallNewUpdates pass through with their current
                        // status.
                        if (upd.Status == UpdateStatus.PICK_LIST)
                        {
                            // Detection runs again through GUR2; when it reports the package
                            // present, the update is recorded as installed in the same stores the
                            // success path of InstallNewUpdates uses, including the hardware id
                            // for drivers, the critical-update list and folder cleanup.
                            GUR2 gurDetect = Tvsu.Gur.GUR2.CreateGur(upd);

                            string manufacturerCode = string.Empty;
                            if (gurDetect.EvaluateDetectInstall(ref manufacturerCode, false, true))
                            {
                                upd.Status = UpdateStatus.INSTALL_SUCCESSFUL;
                                upd.InstallDate = System.DateTime.Now.Ticks;
                                if (upd.Package?.PackageType?.Type == XmlPackageProcessor.PackageType.DRIVER)
                                {
                                    upd.HardwareId = manufacturerCode;
                                    database.ChangeHardwareId(upd);
                                }
                                database.ChangeStatus(upd, UpdateStatus.INSTALL_SUCCESSFUL);
                                database.ChangeInstallDate(upd);
                                uhm.SaveUpdateHistory(upd, "InstallSuccess");

                                // arrPath lists the files to keep, so CleanFolder removes
                                // everything else in the package folder.
                                ArrayList arrPath = new ArrayList();
                                FillArrayList(arrPath, upd);

                                if (upd.Package.Severity.Type == XmlPackageProcessor.SeverityType.CRITICAL_SECURITY_UPDATE)
                                {
                                    UpdateXML(upd.Title);
                                }

                                logger.Logger.Log(Level.TRACE, String.Format("upd {0} was installed successfully", upd.Title));
                                CleanFolder(upd.LocalPath, arrPath);

                                // The cached metric carries zero duration and return code because
                                // no installer ran in this step.
                                this.updatetasklistdatabase.CacheMetricData(upd.Package.Id, "0", "0", "false", "");
                                this.updatetasklistdatabase.ChangeUpdateTaskStatus(upd.Package.Id, UpdateTaskStatus.installed);
                            }
                            else
                            {
                                // On failed detection the in-memory status becomes INSTALL_FAILED;
                                // this branch does not call database.ChangeStatus itself, and the
                                // database only changes for the update when UpdateChildPackages
                                // finds children or coreqs to cancel.
                                this.updatetasklistdatabase.ChangeUpdateTaskStatus(upd.Package.Id, UpdateTaskStatus.installfailed);
                                upd.Status = UpdateStatus.INSTALL_FAILED;
                                uhm.SaveUpdateHistory(upd, "InstallFailed");
                                UpdateChildPackages(upd);
                            }
                        }
                    }
                }
                // Updates of every status are returned, not only those re-checked above.
                updates.AddRange(this.tempUpds);
            }
            if (DeferredUpdates != null)
            {
                updates.AddRange(DeferredUpdates);
            }

            // The update history is exported to WMI only when this EnvironmentUtilities check
            // returns true.
            if (Telrevex.Util.EnvironmentUtilities.IsVantageLEInstalled())
            {
                Tvsu.UpdateHistory.UpdateHistoryManager uhm = new Tvsu.UpdateHistory.UpdateHistoryManager();
                uhm.ExportUpdateHistoryToWmi();
            }

            // Assigned even when both lists are null, in which case the response is an empty list.
            this.session.UpdateResponse = updates;
        }

        /// <summary>
        /// This method starts the execution of the process
        /// </summary>
        public override void Start()
        {
            // Adds 2 to the fixed progress reported before any installer runs.
            progressBeforeInstalling = progressBeforeInstalling + 2;

            // The file check runs on both lists before anything is installed, so an update with a
            // missing or corrupt installer file is already DOWNLOAD_FAILED when InstallNewUpdates
            // reaches it and is skipped there; ChangeDeferredStatus likewise leaves
            // DOWNLOAD_FAILED deferred updates undeferred.
            ChangeDownloadFailedUpdates(this.InstallUpdates);
            ChangeDownloadFailedUpdates(this.DeferredUpdates);

            if (this.DeferredUpdates != null)
            {
                this.ChangeDeferredStatus();
            }

            // InstallUpdates is null when PreProcess returned early or the request list was null.
            if (this.InstallUpdates != null)
            {
                this.InstallNewUpdates(database);
            }
        }

        /// <summary>
        /// Check the install type of the package. If a package must reboot, it is the last
        /// package to be installed.
        /// </summary>
        /// <param name="upds">A collection of package to be installed</param> 
        private void OrderPackage(ref Update[] upds)
        {
            try
            {
                // The loop runs from the last index down, so severityIndex ends at the first
                // CRITICAL package and rebootIndex at the first FORCED or SHUTDOWN package; 0 is
                // both the default and a real index, so no reboot package and a reboot package at
                // index 0 take the same branches.
                int severityIndex = 0;
                int rebootIndex = 0;
                bool hasCriticalUpdate = false;
                Update[] arr = new Update[upds.Length];
                for (int i = upds.Length - 1; i >= 0; i--)
                {

                    if (XmlPackageProcessor.SeverityType.CRITICAL == upds[i].Package.Severity.Type)
                    {
                        severityIndex = i;
                        hasCriticalUpdate = true;
                    }
                    if (upds[i].Package.Reboot.Type == XmlPackageProcessor.RebootType.FORCED 
                        || upds[i].Package.Reboot.Type == XmlPackageProcessor.RebootType.SHUTDOWN)
                    {
                        rebootIndex = i;
                    }

                }
                // No change when the reboot package already directly follows the critical one, the
                // critical one is last, or there is no critical package.
                if (rebootIndex == (severityIndex + 1) || severityIndex == (upds.Length - 1) || !hasCriticalUpdate) 
                {
                    return;
                } 
                else if (severityIndex.Equals(0))
                {
                    if (rebootIndex.Equals(0))
                    {
                        // Critical package first and no later reboot package: everything shifts
                        // left by one and the critical package moves to the end.
                        Array.Copy(upds, 1, arr, 0, upds.Length - 1);
                        arr[upds.Length - 1] = upds[0];
                    }
                    else
                    {
                        // Critical package first, reboot package at rebootIndex: indexes 1 to
                        // rebootIndex-1 shift left, the rest keep their place, and the critical
                        // package lands just before the reboot package.
                        Array.Copy(upds, 1, arr, 0, rebootIndex - 1);
                        Array.Copy(upds, rebootIndex, arr, rebootIndex, upds.Length - rebootIndex);
                        arr[rebootIndex - 1] = upds[0];
                    }
                }
                else
                {
                    if (rebootIndex == 0) {
                        // rebootIndex 0 here means no later reboot package was recorded, so the
                        // critical package moves to the end. Example: [A, C, B] with C critical
                        // becomes [A, B, C].
                        Array.Copy(upds, 0, arr, 0, severityIndex);
                        Array.Copy(upds, severityIndex + 1, arr, severityIndex, upds.Length - severityIndex - 1);
                        arr[upds.Length - 1] = upds[severityIndex];
                    } else {
                        // Example: [A, C, B, R, D] with C critical at 1 and R rebooting at 3
                        // copies A, then B, then R and D, and puts C at 2, giving [A, B, C, R, D].
                        // If the reboot package comes before the critical one at a nonzero index,
                        // the middle copy gets a negative length, Array.Copy throws and the catch
                        // leaves the order unchanged.
                        Array.Copy(upds, 0, arr, 0, severityIndex);
                        Array.Copy(upds, severityIndex + 1, arr, severityIndex, rebootIndex - severityIndex - 1);
                        Array.Copy(upds, rebootIndex, arr, rebootIndex, upds.Length - rebootIndex);
                        arr[rebootIndex - 1] = upds[severityIndex];
                    }
                }
                // upds is replaced only after every copy succeeded; any exception, including one
                // from a package without Severity or Reboot data, leaves the caller's array as it
                // was.
                upds = arr;
            }
            catch { }
        }

		/// <summary>
		/// Marks an update DOWNLOAD_FAILED when one of its installer files is missing or has the
		/// wrong CRC; PRELOAD updates are not checked. It uses database and updatetasklistdatabase,
		/// which PreProcess sets.
		/// </summary>
		private void ChangeDownloadFailedUpdates(ArrayList list)
		{
			if (list != null)
			{
				foreach (Update update in list)
				{

					if (update.RepositoryType != RepositoryTypes.PRELOAD)
					{
						foreach (FileToDownloadBean bean in update.GetInstallerFiles())
						{
							bool validCheck = false;
							string failStatus = "";
							// Three outcomes per file: present with a wrong CRC, absent but
							// reported by EnvironmentUtilities as a CRC-failed file, or simply
							// absent. The first two also send a CRC metric.
							if (File.Exists(bean.LocalPath))
							{
								if (!StringUtil.CheckFileCRC(bean.LocalPath, bean.CRC))
								{
									SendMetricsExeCrcFailed(bean, update);
									failStatus = "InsatllerFileCrcNotMatch";
									validCheck = true;
								}
							}
							else if (EnvironmentUtilities.IsCrcFailedFile(bean.LocalPath))
							{
								SendMetricsExeCrcFailed(bean, update);
								failStatus = "InsatllerFileCrcNotMatch";
								validCheck = true;
							}
							else
							{
								failStatus = "InstallerFileNotExist";
								validCheck = true;
							}
							if (validCheck)
							{
								// The status is changed in memory as well as in the database,
								// which is what InstallNewUpdates and ChangeDeferredStatus test
								// later.
								update.Status = UpdateStatus.DOWNLOAD_FAILED;
								update.InstallDate = System.DateTime.Now.Ticks;
								database.ChangeStatus(update, UpdateStatus.DOWNLOAD_FAILED);
								database.ChangeInstallDate(update);
								new Tvsu.UpdateHistory.UpdateHistoryManager().SaveUpdateHistory(update, "DownloadFailed", failStatus);
								
								// Only a missing file is reported to the task list as
								// downloadfailed, and only when the environment supports that
								// status; CRC failures, or an environment without that support,
								// are reported as installfailed.
								if(failStatus.Equals("InstallerFileNotExist") && EnvironmentManager.Instance.IsDownloadFailedStatusSupported)
                                {
									this.updatetasklistdatabase.ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.downloadfailed);
								}
                                else
                                {
									this.updatetasklistdatabase.ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installfailed);
								}

								logger.Logger.Log(Level.TRACE, String.Format("The update {0} download failed, the file {1} does not exist or the file's CRC is incorrect..", update.Title, update.LocalPath));
								// Pending coreq and child updates of the failed update are
								// cancelled as well.
								this.UpdateChildPackages(update);
                                // The first bad file settles the update, so its remaining
                                // installer files are not checked.
                                break;
							}
						}
					}
				}
			}
		}

		private void SendMetricsExeCrcFailed(FileToDownloadBean bean, Update update)
		{
			// Sends the expected CRC and the CRC that EnvironmentUtilities computed for the file,
			// with the update title and a readable detail line, as a mismatch metric under the
			// InstallUpdate task name.
			string currentCRC = EnvironmentUtilities.GetFailedComputedCrc(bean.LocalPath);
			string eventDetail = string.Concat(new string[]
			{
				"Compared EXE CRC ",
				bean.CRC,
				" with ",
				currentCRC,
				" and they do not match."
			});

			MetricCollectionSub.NotValidatedCRC("Success", "EXE CRC's do not match", bean.CRC, currentCRC, update.Title, eventDetail, MetricEventFactory.Constants.TaskName.InstallUpdate.ToString());
		}

		/// <summary>
		/// In case the cancel button is press, the process will stops
		/// </summary>
		public override void Cancel()
        {
            // Only sets a flag: InstallNewUpdates reads it before each update, so an installer
            // already running is not interrupted.
            CANCELED = true;
        }

        /// <summary>
        /// Save the status of the updates
        /// 
        /// </summary>
        private void SaveStatus()
        {
            logger.Info("Saving status of the updates for the reboot");

            Update upd;

            // Marks every update from index totalInstall onward as INSTALL_AFTER_REBOOT.
            // totalInstall already counts the current update, so with five visible updates and the
            // third one rebooting, indexes 3 and 4 are marked; hidden packages earlier in the list
            // leave the counter behind the index, and the range then starts earlier.
            for (int i = totalInstall; i < InstallUpdates.Count; i++)
            {
                upd = (Update)InstallUpdates[i];
                this.database.ChangeStatus(upd, UpdateStatus.INSTALL_AFTER_REBOOT);
            }
        }

        /// <summary>
        /// Add in the registry the key necessary for continue with the process
        /// after the reboot.
        /// </summary>
        private void WriteInRegistry()
        {
            string fileName;
            // Changes the process-wide working directory to the install directory as a side
            // effect; InstallNewUpdates saves its working directory only after calling this
            // method.
            System.Environment.CurrentDirectory = EnvironmentManager.InstallDirectory;

            logger.Info("Writing in the registry the key necessary for start ContinueAfterReboot module");
            // The resulting value is a quote, the install directory, the executable name from
            // RENDAVAN, a closing quote and the arguments CONTINUEINSTALL SHOWGUI; it stays in the
            // Run key until CleanRegistry deletes it.
            Microsoft.Win32.Registry.SetValue(RUN_ONCE, CONTINUE_AFTER_REBOOT, "\"" + EnvironmentManager.InstallDirectory + RENDAVAN);
            // When Tools.IsWin8 is true, ShowDesktop.scf from the install directory is copied into
            // the all-users Startup folder unless a file is already there; copy errors are
            // ignored.
            if (Tools.IsWin8())
            {
                fileName = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup\" + "ShowDesktop.scf");
                if (!File.Exists(fileName))
                {
                    try
                    {
                        DiskUtilities.CopyFile(EnvironmentManager.InstallDirectory + @"\ShowDesktop.scf", fileName, false);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Clean the windows registry after the reboot
        /// </summary>
        private void CleanRegistry()
        {
            string fileName;
            // Reverses WriteInRegistry by removing the Run value and the startup .scf file; it is
            // called on every cancel and failure path, whether or not WriteInRegistry ran for that
            // update, and file deletion errors are ignored.
            fileName = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup\" + "ShowDesktop.scf");
            // Like WriteInRegistry, this moves the process working directory to the install
            // directory; during an install the finally block of InstallNewUpdates restores its
            // saved directory.
            System.Environment.CurrentDirectory = EnvironmentManager.InstallDirectory;

            logger.Info("Cleaning the registry");
            RegistryUtilities.DeleteRegName(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\\", CONTINUE_AFTER_REBOOT);

            if (File.Exists(fileName))
            {
                try
                {
                    DiskUtilities.DeleteFileLongPath(fileName);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Save in the data base the status before the execution of the process
        /// </summary>
        public void ChangePendingStatus()
        {
            // Does nothing until PreProcess has set both database references; UpdateChildPackages
            // calls it again after each cascade, so it runs repeatedly over the same list.
            if (InstallUpdates != null && database != null && updatetasklistdatabase != null)
            {
                foreach (Update upd in InstallUpdates)
                {
                    // An update already failed is written as failed to the database, history and
                    // task list, and its pending tree is cancelled: up through coreqs when it has
                    // a coreq array, otherwise down through its children.
                    if (upd.Status == UpdateStatus.INSTALL_FAILED)
                    {
                        database.ChangeStatus(upd, UpdateStatus.INSTALL_FAILED);
                        upd.InstallDate = System.DateTime.Now.Ticks;
                        database.ChangeInstallDate(upd);
                        new Tvsu.UpdateHistory.UpdateHistoryManager().SaveUpdateHistory(upd, "InstallFailed");
                        this.updatetasklistdatabase.ChangeUpdateTaskStatus(upd.Package.Id, UpdateTaskStatus.installfailed);
                        this.CancelUpdateTree(upd, upd.Detector.CoreqUpdates != null);
                    }
                    else if (upd.Status != UpdateStatus.DECLINED && upd.Status != UpdateStatus.DEFERRED
                     && upd.Status != UpdateStatus.CANCELED && upd.Status != UpdateStatus.INSTALL_SUCCESSFUL)
                    {
                        // Anything not declined, deferred, cancelled or installed is set to
                        // INSTALL_PENDING in the database and pendinginstall in the task list.
                        database.ChangeStatus(upd, UpdateStatus.INSTALL_PENDING);
                        this.updatetasklistdatabase.ChangeUpdateTaskStatus(upd.Package.Id, UpdateTaskStatus.pendinginstall);
                    }
                }
            }
        }

        /// <summary>
        /// Change the status of the update that are deferred
        /// </summary>
        private void ChangeDeferredStatus()
        {
            // Requires DeferredUpdates to be non-null, which Start checks. A deferred update keeps
            // its status when its download failed or any coreq in its chain failed or was
            // cancelled; otherwise the database and the object both become DEFERRED, with the
            // current time as deferred date.
            foreach (Update upd in DeferredUpdates)
            {
                if (upd != null && upd.Status != UpdateStatus.DOWNLOAD_FAILED)
                {
                    if (upd.Detector == null || !this.CoreqInstallFailed(upd.Detector.CoreqUpdates))
                    {
                        database.ChangeStatus(upd, UpdateStatus.DEFERRED);
                        upd.DeferredDate = System.DateTime.Now.Ticks;
                        upd.Status = UpdateStatus.DEFERRED;
                    }
                }
            }
        }

        /// <summary>
        /// Check if some coreq update, or a coreq of it, failed or was cancelled
        /// </summary>
        /// <param name="up">Coreq updates</param>
        /// <returns>True if some coreq update failed</returns>
        private bool CoreqInstallFailed(Update[] up)
        {
            // Depth-first over the coreq graph: returns true at the first update with
            // DOWNLOAD_FAILED, INSTALL_FAILED or CANCELED, whether a direct coreq or a coreq of
            // one. Null or empty arrays give false, and every visited update needs a non-null
            // Detector.
            bool result = false;
            if (up != null)
            {
                foreach (Update upd in up)
                {
                    if (upd.Status == UpdateStatus.DOWNLOAD_FAILED || upd.Status == UpdateStatus.INSTALL_FAILED
                        || upd.Status == UpdateStatus.CANCELED)
                    {
                        return true;
                    }
                    if (upd.Detector.CoreqUpdates != null)
                    {
                        result = CoreqInstallFailed(upd.Detector.CoreqUpdates);
                        if (result)
                        {
                            return true;
                        }
                    }
                }
            }
            return result;
        }

        private void CheckToDelayFromResume()
        {
            try
            {
                // Only acts when the system has resumed and a suspend happened during an install;
                // it then waits until 120 seconds have passed since the resume time. Example:
                // resumed 45.7 seconds ago gives (int)74.3 = 74, so it sleeps 74000 ms. Both flags
                // are cleared afterwards, so later calls return at once until they are set again.
                if (EnvironmentManager.Instance.IsSystemResume && EnvironmentManager.Instance.IsSuspendWhenInstall)
                {
                    logger.Info("CheckToDelayFromResume: to sleep");
                    TimeSpan elapsedTimeSpan = DateTime.Now.Subtract(EnvironmentManager.Instance.ResumeDateTime);
                    logger.Info("CheckToDelayFromResume:elapsedTimeSpan.TotalSeconds:" + elapsedTimeSpan.TotalSeconds.ToString());
                    if (elapsedTimeSpan.TotalSeconds < 120)
                    {
						Thread.Sleep((int)(120 - elapsedTimeSpan.TotalSeconds) * 1000);
					}
					logger.Info("CheckToDelayFromResume: end sleep");
					EnvironmentManager.Instance.IsSystemResume = false;
					EnvironmentManager.Instance.IsSuspendWhenInstall = false;
				}
            }
            catch (Exception ex)
            {
                // Errors are logged and the install continues without waiting.
                logger.Logger.Log(Level.ERROR, "Exception in CheckToDelayFromResume:" + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Call a class to install each update on the computer
        /// </summary>
        /// <param name="database">Database object to manage the packages</param>
        private void InstallNewUpdates(DataBase database)
        {
            // invalidPackage is raised by the catch blocks and turned into an installfailed task
            // status after the finally block, then reset for the next update.
            bool invalidPackage = false;
            totalInstall = 0;
            progressBeforeInstalling = progressBeforeInstalling + 2;
            Tvsu.UpdateHistory.UpdateHistoryManager uhm = new Tvsu.UpdateHistory.UpdateHistoryManager();

            logger.Info("SetEnvironmentVariableTMP start...");
            // The TMP environment variable is set through Utilities before the first installer
            // runs.
            Utilities.SetEnvironmentVariableTMP(true);
            logger.Info("SetEnvironmentVariableTMP end...");

            // Each pass ends in one of: skipped as already settled, cancel of the rest, failed
            // coreq, cancelled by return code, reboot-type outcome without detection, success,
            // pending detection, or failure. A FORCED or SHUTDOWN package can leave the loop with
            // break, so the remaining updates are not installed in this call.
            for (int i = 0; i < InstallUpdates.Count; i++)
            {
                // Called before each update and again right after each installer returns.
                this.CheckToDelayFromResume();

                Update upd = (Update)InstallUpdates[i];
                KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(upd.Id, upd.Source, upd.Package.Reboot.Type, upd.Package.Version, upd.Title);
                //If the package is cancelled or downloadfail or installfailed or installed
                #region if
                if (upd != null)
                {
                    //check detector.xml valid without redetect install check
                    upd.LoadUpdateDetector(true);

                    // Updates settled earlier, for example marked DOWNLOAD_FAILED by the check in
                    // Start, are not installed. An installer is still obtained so its Progress can
                    // be set to 100 for the progress getter; the update is counted, and its
                    // pending coreqs and children are cancelled when IsFailed reports it.
                    if (upd.Status == UpdateStatus.DOWNLOAD_FAILED || upd.Status == UpdateStatus.INSTALL_FAILED ||
                        upd.Status == UpdateStatus.CANCELED || upd.Status == UpdateStatus.INSTALL_SUCCESSFUL)
                    {
                        currentInstaller = GenericPackageInstaller.GenericPackageInstallerFactory.GetInstaller(upd);

                        currentInstaller.Progress = 100;
                        totalInstall++;
                        UpdateChildPackages(upd);
                        continue;
                    }
                }
                #endregion
                #region canceled
                // Cancel is honoured only between updates. Every update from the current index to
                // the end gets INSTALL_FAILED in the database, a canceled task status and a
                // NotInstalled history entry, and the method returns without running the remaining
                // installers.
                if (CANCELED == true)
                {
                    logger.Logger.Log(
                        Level.TRACE, "Canceling the intallation process ...");
                    //cancel install
                    for (; i < InstallUpdates.Count; i++)
                    {
                        Update update = InstallUpdates[i] as Update;
                        KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(upd.Id, upd.Source, upd.Package.Reboot.Type, upd.Package.Version, upd.Title);
                        if (update != null)
                        {
                            update.InstallDate = System.DateTime.Now.Ticks;
                            database.ChangeStatus(update, UpdateStatus.INSTALL_FAILED);
                            database.ChangeInstallDate(update);

                            this.updatetasklistdatabase.CacheMetricData(update.Package.Id, "0", "0", "false", "");
                            this.updatetasklistdatabase.ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.canceled);
                            uhm.SaveUpdateHistory(update, "NotInstalled");
                        }
                    }
                    EgatherManager.InvalidateEgather();
                    return;
                }
                #endregion
                #region - updateFile not exist exception
                Update updFileNotExist = (Update)InstallUpdates[i];
                KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(upd.Id, upd.Source, upd.Package.Reboot.Type, upd.Package.Version, upd.Title);
                // Hidden packages are installed but not counted in totalInstall and show an empty
                // name in progress events.
                if (!updFileNotExist.Package.Hide)
                {
                    totalInstall++;
                    currentUpdateName = updFileNotExist.Id;
                }
                else
                {
                    currentUpdateName = "";
                }
               
                updFileNotExist.InstallDate = System.DateTime.Now.Ticks;
                // The installer is created outside the try block; an exception from the factory
                // leaves this method instead of reaching the catch blocks below.
                currentInstaller = GenericPackageInstaller.GenericPackageInstallerFactory.GetInstaller(updFileNotExist);

                // needReboot marks FORCED or SHUTDOWN packages. Before such a package runs, and
                // only when totalInstall says more updates follow, the remaining updates are
                // marked INSTALL_AFTER_REBOOT and the startup registry value is written, so both
                // are in place before the restart.
                bool needReboot = false;
                if (updFileNotExist.Package.Reboot != null)
                {
                    if (updFileNotExist.Package.Reboot.Type == XmlPackageProcessor.RebootType.FORCED ||
                        updFileNotExist.Package.Reboot.Type == XmlPackageProcessor.RebootType.SHUTDOWN)
                    {
                        needReboot = true;
                        if (totalInstall < InstallUpdates.Count)
                        {
                            logger.Logger.Log(Level.TRACE, String.Format("The package has reboot type forced or shutdown"));
                            SaveStatus();
                            WriteInRegistry();
                        }
                    }
                }
               #endregion

                // Saved here and restored in finally, and on success before CleanFolder; the
                // installer runs with the package folder, or the ServerURL for PRELOAD updates, as
                // working directory.
                string currentWorkingDirectory = System.Environment.CurrentDirectory;

                //this region checks, the errors in the install method, if the package throws some exceptions
                #region try
                try
                {
                    if (updFileNotExist.RepositoryType == RepositoryTypes.PRELOAD)
                    {
                        System.Environment.CurrentDirectory = updFileNotExist.ServerURL;
                    }
                    else
                    {
                        System.Environment.CurrentDirectory = updFileNotExist.LocalPath;
                    }

                    // A coreq that failed or was cancelled anywhere in the chain stops this update
                    // before its installer runs; continue still passes through finally, and the
                    // install date written is the one set above.
                    if (updFileNotExist.Detector.CoreqUpdates != null && CoreqInstallFailed(updFileNotExist.Detector.CoreqUpdates))
                    {
                        CleanRegistry();
                        database.ChangeStatus(updFileNotExist, UpdateStatus.INSTALL_FAILED);
                        database.ChangeInstallDate(updFileNotExist);
                        this.updatetasklistdatabase.ChangeUpdateTaskStatus(updFileNotExist.Package.Id, UpdateTaskStatus.installfailed);
                        uhm.SaveUpdateHistory(updFileNotExist, "InstallFailed");
                        logger.Logger.Log(Level.TRACE, String.Format("Because coreq update installation failed, Update {0} installation failed", updFileNotExist.Title));
                        continue;
                    }

                    // The reboot flag is cleared before each install and again on the cancel and
                    // failure paths below; other outcomes leave it as the install left it.
                    ExitWindows.BNeedReboot = false;
                    ArrayList arrPath = new ArrayList();
                    // Files to keep when the package folder is cleaned after a successful install.
                    FillArrayList(arrPath, updFileNotExist);

                    database.ChangeInstallDate(updFileNotExist);
                    this.updatetasklistdatabase.ChangeUpdateTaskStatus(updFileNotExist.Package.Id, UpdateTaskStatus.installing);
                    bool isCancelled = false;
                    int iret = 0;
                    bool ret = false;//true install ok and false install failed
                 
                    // Reset the environment manager variables
                    EnvironmentManager.Instance.IsInstallerExecuted = false;
                    // These shared EnvironmentManager fields are cleared before the installer
                    // runs, again on the failure path and in finally, so values from one package
                    // are not carried into the next.
                    EnvironmentManager.Instance.InstallerName = string.Empty;
                    EnvironmentManager.Instance.InstallResultDesc = string.Empty;

                    if (updFileNotExist.GetInstallCommands != null && !string.IsNullOrEmpty(updFileNotExist.GetInstallCommands.InstallCommand))
                    {
                        EnvironmentManager.Instance.InstallerName = updFileNotExist.GetInstallCommands.InstallCommand;
                    }

                    DateTime installTime = DateTime.Now;
                    logger.Logger.Log(Level.TRACE, string.Format("Package {0} - InstallTime: {1}", currentUpdateName, installTime));
                    // The start time is stored in both the task list XML and the registry before
                    // the installer is called.
                    UpateTaskListDataBase.Instance.SetInstallTimeInXml(installTime);
                    UpateTaskListDataBase.Instance.SetInstallTimeInRegistry(installTime);
					Stopwatch stopwatch = new Stopwatch();
					stopwatch.Start();
					// InstallUpdate returns true for success and passes the installer's return
					// code out through iret; the stopwatch measures only this call, and its
					// seconds go into the cached metric data.
					ret = currentInstaller.InstallUpdate(ref iret);
					stopwatch.Stop();
					KeyProcessLogger.Instance.SetCurrentInstallingPackageReturnCode(iret.ToString());
					//Check to delay from the resume time
					this.CheckToDelayFromResume();
					logger.Logger.Log(Level.TRACE, String.Format("Update {0} installedResult: {1} returncode: {2} before detect install", updFileNotExist.Title, ret, iret));

					bool IFFbranch = false;

                    //if install failed, check rc.cancel. If rccancel matches the return code, set detect install as TRUE.
                    #region rc.cancel
                    if (ret == false)
                    {
                        // RCcancel holds return codes the package declares as cancellation;
                        // ExtractDataFromRCString turns it into numbers, and any match with iret
                        // marks the run cancelled.
                        if (updFileNotExist.GetInstallCommands.RCcancel != "")
                        {
                            long[] rcCancelList = StringUtilities.ExtractDataFromRCString(updFileNotExist.GetInstallCommands.RCcancel);
                            foreach (long rc in rcCancelList)
                            {
                                if (rc == iret)
                                {
                                    isCancelled = true;
                                    break;
                                }
                            }
                         }

                        // The non-short-circuit | still runs MatchCancelCondition when isCancelled
                        // is already true; the result is the same either way.
                        if (MatchCancelCondition(iret, updFileNotExist) | isCancelled)
                        {
                            KeyProcessLogger.Instance.LogFailInfo("return code match cancel condition，update was cancelled", iret.ToString());
                            string uapVersion = EnvironmentManager.CurrentUapVersion;
                            bool isCompatible = false;
                            // A cancel is honoured when CurrentUapVersion, with commas read as
                            // dots, is at least 10.2209.2.0, or, when no such version is set, when
                            // one of the two environment checks passes. Example: "10,2210,1,0"
                            // parses as 10.2210.1.0 and qualifies. A malformed version makes
                            // Version.Parse throw, which the outer catch turns into
                            // invalidPackage.
                            if (!string.IsNullOrEmpty(uapVersion))
                            {
                                Version uapVer = Version.Parse(uapVersion.Replace(",","."));
                                Version UapVerChk = Version.Parse("10.2209.2.0");
                                if (uapVer >= UapVerChk)
                                {
                                    isCompatible = true;
                                }
                                else
                                {
                                    logger.Logger.Log(Level.TRACE, $"This UWP Version is not compatible with return cancel code. Version: {uapVer}");
                                }
                            }
                            else if (EnvironmentUtilities.IsBaiyingInstalled() || EnvironmentManager.Instance.IsControlledByLDM())
                            {
                                isCompatible = true;
                            }

                            if (isCompatible)
                            {
                                string sDetectVer = updFileNotExist.GetDetectVersion();

                                ExitWindows.BNeedReboot = false; //install canceled.
                                CleanRegistry();
                                // A honoured cancel records CANCELED in the database and task
                                // list, caches metrics, saves a Canceled history entry with the
                                // code, such as failure(rcCancel=5) for code 5, cancels pending
                                // dependents and moves to the next update.
                                database.ChangeStatus(updFileNotExist, UpdateStatus.CANCELED);
                                database.ChangeInstallDate(updFileNotExist);
                                this.updatetasklistdatabase.CacheMetricData(updFileNotExist.Package.Id, stopwatch.Elapsed.TotalSeconds.ToString(), iret.ToString(), "true", "");
                                this.updatetasklistdatabase.ChangeUpdateTaskStatus(updFileNotExist.Package.Id, UpdateTaskStatus.canceled);
                                uhm.SaveUpdateHistory(updFileNotExist, "Canceled", "failure(rcCancel=" + iret +")");
                                logger.Logger.Log(Level.TRACE, String.Format("Update {0} installation canceled", updFileNotExist.Title));
                                UpdateChildPackages(updFileNotExist);
                                continue;
                            }
                            else
                            {
                                // When the environment cannot report a cancel, the run is handled
                                // as a plain failure.
                                IFFbranch = true;
                            }
                        }
                    }
                    #endregion

                    //if done with current IFF branch, enter else branch to subsequent install and detection operation. 
                    if (!IFFbranch)
                    {
                        //if the reboot is forced or shutdown, it is not necessary to make the install detection
                        if (updFileNotExist.Package.Reboot != null)
                        {
                            // FORCED, SHUTDOWN and WAIT packages skip install detection. A FORCED
                            // package whose installer failed is marked failed in the database; the
                            // task list gets pendingdetectinstall when real results are supported,
                            // otherwise installed or installfailed from ret.
                            if (updFileNotExist.Package.Reboot.Type == XmlPackageProcessor.RebootType.FORCED ||
                                updFileNotExist.Package.Reboot.Type == XmlPackageProcessor.RebootType.SHUTDOWN ||
                                updFileNotExist.Package.Reboot.Type == XmlPackageProcessor.RebootType.WAIT)
                            {
                                //install failed on reboot type of forced or shutdown or wait
                                if (updFileNotExist.Package.Reboot.Type == XmlPackageProcessor.RebootType.FORCED
                                    && ret == false)
                                {
                                    database.ChangeStatus(updFileNotExist, UpdateStatus.INSTALL_FAILED);
                                }

                                this.updatetasklistdatabase.CacheMetricData(updFileNotExist.Package.Id, stopwatch.Elapsed.TotalSeconds.ToString(), iret.ToString(), "true", "");
                                if (EnvironmentManager.Instance.IsShowRealResultSupported )
                                {
                                    this.updatetasklistdatabase.ChangeUpdateTaskStatus(updFileNotExist.Package.Id, UpdateTaskStatus.pendingdetectinstall); ;
                                }
                                else
                                {
                                    this.updatetasklistdatabase.ChangeUpdateTaskStatus(updFileNotExist.Package.Id, (ret ?
                                                                                      UpdateTaskStatus.installed : UpdateTaskStatus.installfailed));
                                    KeyProcessLogger.Instance.LogFailInfo("install failed", iret.ToString());
                                }

                                logger.Logger.Log(Level.TRACE,
                                    String.Format("Update {0} reboot type: {1} change status to pendingDetectInstall", updFileNotExist.Title, updFileNotExist.Package.Reboot.Type));
                                // WAIT packages, and FORCED or SHUTDOWN ones that failed without
                                // real-result support, move to the next update; other FORCED or
                                // SHUTDOWN packages end the loop with break after finally runs,
                                // leaving the remaining updates uninstalled in this call.
                                if ((updFileNotExist.Package.Reboot.Type != XmlPackageProcessor.RebootType.FORCED
                                    && updFileNotExist.Package.Reboot.Type != XmlPackageProcessor.RebootType.SHUTDOWN)
                                   || (!EnvironmentManager.Instance.IsShowRealResultSupported && !ret))
                                {
                                    continue;
                                }
                                break;
                            }
                        }

                        bool isUpdateSuccessful = false;
                        // Driver packages whose title contains "WAN " are judged by the installer
                        // result alone; all others go through GUR2 detection after install.
                        if (updFileNotExist.Title.Contains("WAN ") && updFileNotExist.Package.PackageType.Type == XmlPackageProcessor.PackageType.DRIVER)
                        {
                            logger.Logger.Log(Level.TRACE, string.Format("Update {0} is WWAN driver package, rc is {1}", updFileNotExist.Title, ret));
                            isUpdateSuccessful = ret;
                        }
                        else
                        {
                            logger.Logger.Log(Level.TRACE, string.Format("Update {0} detect install preparation begin", updFileNotExist.Title));

                            //prevent egather refresh result for old gur
                            EgatherManager.InvalidateEgather();

                            // Detection runs on a GUR2 object built for this update after install,
                            // once the cached egather data is invalidated; noRestartNeeded is true
                            // only for reboot type NONE, and for drivers the manufacturer code
                            // found becomes the update's hardware id.
                            GUR2 gurDetectInstall = GUR2.CreateGurAfterInstall(updFileNotExist);
                            
                            gurDetectInstall.SetXmlDescriptor(updFileNotExist);
                            gurDetectInstall.IsAfterInstall = true;

                            logger.Logger.Log(Level.TRACE, string.Format("Update {0} detect install preparation end", updFileNotExist.Title));

                            string manufacturerCode = string.Empty;
                            bool noRestartNeeded = updFileNotExist.Package.Reboot != null && updFileNotExist.Package.Reboot.Type == XmlPackageProcessor.RebootType.NONE;
                            isUpdateSuccessful = gurDetectInstall.DetectInstall(ref manufacturerCode, noRestartNeeded);
                            if (isUpdateSuccessful)
                            {
                                if (updFileNotExist.Package?.PackageType?.Type == XmlPackageProcessor.PackageType.DRIVER)
                                {
                                    updFileNotExist.HardwareId = manufacturerCode;
                                    database.ChangeHardwareId(updFileNotExist);
                                }
                            }
                            logger.Logger.Log(Level.TRACE, String.Format("Update {0} installedResult: {1} after detect install", updFileNotExist.Title, isUpdateSuccessful));
                        }
                        
                        if(isUpdateSuccessful)
                        {
                            // Success caches the elapsed seconds and return code, writes installed
                            // to the task list and INSTALL_SUCCESSFUL to the database, and removes
                            // a critical security update from the critical-update list through
                            // UpdateXML.
                            this.updatetasklistdatabase.CacheMetricData(updFileNotExist.Package.Id, stopwatch.Elapsed.TotalSeconds.ToString(), iret.ToString(), "true", "");
                            this.updatetasklistdatabase.ChangeUpdateTaskStatus(updFileNotExist.Package.Id, UpdateTaskStatus.installed, needReboot);
                            database.ChangeStatus(updFileNotExist, UpdateStatus.INSTALL_SUCCESSFUL);

                            if (XmlPackageProcessor.SeverityType.CRITICAL_SECURITY_UPDATE == updFileNotExist.Package.Severity.Type)
                            {
                                UpdateXML(updFileNotExist.Title);
                            }

                            logger.Logger.Log(Level.TRACE, String.Format("Update {0} was installed successfully", updFileNotExist.Title));

                            // When the saved directory is a UNC-style path that cannot be reached,
                            // a connection is made before switching back; switching first means
                            // the package folder is no longer the working directory when
                            // CleanFolder empties it.
                            if (currentWorkingDirectory.StartsWith(@"\") && !Directory.Exists(currentWorkingDirectory))
                            {
                                ((IUncAuthenticator)new TvsuUNCAuthenticator()).Connect(currentWorkingDirectory);
                            }
                            System.Environment.CurrentDirectory = currentWorkingDirectory;
                            CleanFolder(updFileNotExist.LocalPath, arrPath);
                            uhm.SaveUpdateHistory(updFileNotExist, "InstallSuccess");
                        }
                        else if (ret==true && updFileNotExist.Package.Reboot.Type == XmlPackageProcessor.RebootType.WAIT_AND_SHOW_RESULT && EnvironmentManager.Instance.IsShowRealResultSupported)
                        {
                            // WAIT_AND_SHOW_RESULT: if the package is succeed but not detect, we need show its result intead of show fail.
                            logger.Logger.Log(Level.TRACE, $"reboot type 3 package detect install failed, show real result supported");
                            // A WAIT_AND_SHOW_RESULT package whose installer succeeded but whose
                            // detection failed is left as pendingdetectinstall when real results
                            // are supported, and its database status is not changed here.
                            this.updatetasklistdatabase.ChangeUpdateTaskStatus(updFileNotExist.Package.Id, UpdateTaskStatus.pendingdetectinstall);
                        }
                        else
                        {
                            // All other outcomes, including a failed detection after a successful
                            // installer, take the failure path.
                            IFFbranch = true;
                        }
                    }

                    if (IFFbranch) //Enter the subsequent operation when the install package fails.
                    {
                        // Failure path, reached from an unsupported cancel or a failed install or
                        // detection; it clears the startup registry entry, records INSTALL_FAILED
                        // with date, metrics, task status and history, and cancels pending
                        // dependents.
                        string rcDescription = string.Empty;
                        // We will set the rcDescription to that of the environment manager's InstallResultDesc variable
                        if(iret == Int32.MinValue)
                        {
                            // Only when the return code is Int32.MinValue is the description held
                            // in EnvironmentManager.InstallResultDesc sent with the metric;
                            // otherwise it stays empty.
                            rcDescription = EnvironmentManager.Instance.InstallResultDesc;
                        }

                        // Reset Environment Manager variables
                        EnvironmentManager.Instance.IsInstallerExecuted = false;
                        EnvironmentManager.Instance.InstallResultDesc = string.Empty;
                        //install failed
                        ExitWindows.BNeedReboot = false; //install failed.
                        CleanRegistry();
                        database.ChangeStatus(updFileNotExist, UpdateStatus.INSTALL_FAILED);
                        database.ChangeInstallDate(updFileNotExist);
                        this.updatetasklistdatabase.CacheMetricData(updFileNotExist.Package.Id, stopwatch.Elapsed.TotalSeconds.ToString(), iret.ToString(), "true", rcDescription);

                        this.updatetasklistdatabase.ChangeUpdateTaskStatus(updFileNotExist.Package.Id, UpdateTaskStatus.installfailed);
                        uhm.SaveUpdateHistory(updFileNotExist, "InstallFailed");
                        logger.Logger.Log(Level.TRACE, String.Format("Update {0} installation failed", updFileNotExist.Title));
                        UpdateChildPackages(updFileNotExist);
                    }
                }
                catch (FileNotFoundException )
                {
                    // Any exception from the install steps, such as a failed Version.Parse, is
                    // only logged; the task status becomes installfailed after finally, while the
                    // update database status stays as the try block last set it.
                    invalidPackage = true;
                    logger.Logger.Log(Level.ERROR, string.Format("File not found"));
                }
                catch (Exception ex)
                {
                    invalidPackage = true;
                    logger.Logger.Log(Level.ERROR, ex.Message.ToString());
                }
                finally
                {
                    // Runs after continue and break as well. The installer's Progress is set to
                    // 100 before the field is cleared, shared state is reset, egather data is
                    // invalidated, and the working directory saved for this update is restored.
                    currentInstaller.Progress = 100;

                    // Reset Environment Manager variables
                    EnvironmentManager.Instance.IsInstallerExecuted = false;
                    EnvironmentManager.Instance.InstallResultDesc = string.Empty;

                    EgatherManager.InvalidateEgather();
                    currentInstaller = null;
                    if (currentWorkingDirectory.StartsWith(@"\") && !Directory.Exists(currentWorkingDirectory))
                    {
                        ((IUncAuthenticator)new TvsuUNCAuthenticator()).Connect(currentWorkingDirectory);
                    }
                    System.Environment.CurrentDirectory = currentWorkingDirectory;
                }
                
                // Reached only by passes that did not continue or break inside the try block.
                if (invalidPackage) {
                    this.updatetasklistdatabase.ChangeUpdateTaskStatus(updFileNotExist.Package.Id, UpdateTaskStatus.installfailed);
                    invalidPackage = false;
                }
                #endregion

            }
        }

        /// <summary>
        /// Check if the installation of some updates was successful or not
        /// </summary>
        /// <param name="update">Update</param>
        public void UpdateChildPackages(Update update)
        {
            // When IsFailed finds a failure, pending children are cancelled first (asc false),
            // then pending coreqs (asc true), and ChangePendingStatus runs over the whole install
            // list again.
            if (IsFailed(update) == true)
            {
                CancelUpdateTree(update, false);
                CancelUpdateTree(update, true);
                ChangePendingStatus();
            }
        }

        /// <summary>
        /// Cancel Update and update status in the database and etw log
        /// </summary>
        /// <param name="update">Update</param>
        public void CancelUpdate(Update update, Update originalUpdate)
        {
            Tvsu.UpdateHistory.UpdateHistoryManager uhm = new Tvsu.UpdateHistory.UpdateHistoryManager();
            // CleanRegistry runs even when the database fields are not set, and the install date
            // is always set to now; the database, task list and history are written only when
            // PreProcess set both database references. originalUpdate only names the failed root
            // in the log.
            CleanRegistry();
            update.InstallDate = System.DateTime.Now.Ticks;
            if (database != null && updatetasklistdatabase != null)
            {
                database.ChangeStatus(update, UpdateStatus.INSTALL_FAILED);
                database.ChangeInstallDate(update);
                this.updatetasklistdatabase.ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installfailed);
                uhm.SaveUpdateHistory(update, "InstallFailed");
                logger.Logger.Log(Level.TRACE, String.Format("Because coreq update installation failed {0}" +
                    ", Update {1} installation failed", originalUpdate.Title, update.Title));
            }
        }

        /// <summary>
        /// Cancel Update and update status in the database and etw log
        /// </summary>
        /// <param name="update">Update</param>
        public void CancelUpdate(Update update)
        {
            Tvsu.UpdateHistory.UpdateHistoryManager uhm = new Tvsu.UpdateHistory.UpdateHistoryManager();
            CleanRegistry();
            // Unlike the two-argument overload, an existing install date is kept; only a zero date
            // is replaced with now.
            if (update.InstallDate == 0)
            {
                update.InstallDate = System.DateTime.Now.Ticks;
            }
            if (database != null && updatetasklistdatabase != null)
            {
                database.ChangeStatus(update, UpdateStatus.INSTALL_FAILED);
                database.ChangeInstallDate(update);

                uhm.SaveUpdateHistory(update, "InstallFailed");

                this.updatetasklistdatabase.ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installfailed);
                logger.Logger.Log(Level.TRACE, String.Format("Update installation failed {0}" +
                    ", change status and install date in database", update.Title));
            }
        }

        /// <summary>
        /// Check if a package coreq1 or some package of it children were installed
        /// </summary>
        /// <param name="update">Update</param>
        /// <returns>True if installation is failed</returns>
        public bool IsFailed(Update update)
        {
            ArrayList arrayCoreq = new ArrayList();

            arrayCoreq.Add(update);
            // True when the update itself, or a coreq somewhere in its chain, failed or was
            // cancelled and the update has children or a coreq array. Example: a failed update
            // with no children and no coreq array gives false, so nothing is cascaded.
            // ChildUpdates must not be null.
            bool result = (CoreqInstallFailed(arrayCoreq.ToArray(typeof(Update)) as Update[])
                && (update.Detector.ChildUpdates.Length != 0 || update.Detector.CoreqUpdates != null));
            // Otherwise each coreq is tested the same way, and the result stays true once any
            // coreq returns true.
            if (update.Detector.CoreqUpdates != null && !result)
            {
                if (update.Detector.CoreqUpdates.Length != 0)
                {
                    foreach (Update up in update.Detector.CoreqUpdates)
                    {
                        if (!result)
                        {
                            result = IsFailed(up);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Cancel the installation of an update and all that have the as ancestor
        /// </summary>
        /// <param name="update">Updated</param>
        /// <param name="asc">If true the progress will be down in the tree</param>
        public void CancelUpdateTree(Update update, bool asc, Update originalUpdate = null)
        {
            // originalUpdate defaults to the starting update and is passed down unchanged, so the
            // log line for every cancelled update names the root.
            if (originalUpdate == null)
            {
                originalUpdate = update;
            }
            //In all cases if as the ancestor already installleted coreq but the coreq has child
            //that are still pending it will go to following code and it must cancel it.
            //But it is not true if the coreq is successful.
            //If the update to cancel is not successful de coreq package will be cancelled,
            //but if it isn't installed or has pending install and has child must be cancelled
            if (update.Status != UpdateStatus.CANCELED)
            {
                // Every update reached is marked failed unless it is CANCELED, the starting update
                // included.
                CancelUpdate(update, originalUpdate);
            }
            // asc true walks CoreqUpdates and false walks ChildUpdates; the walk only continues
            // into neighbours in INSTALL_PENDING, so settled updates end a branch.
            Update[] upds = (asc) ? update.Detector.CoreqUpdates
                        : update.Detector.ChildUpdates;

            if (upds != null && upds.Length != 0)
            {
                foreach (Update upd in upds)
                {
                    if (upd.Status == UpdateStatus.INSTALL_PENDING)
                    {
                        CancelUpdateTree(upd, asc, originalUpdate);
                    }
                }
            }
        }

        /// <summary>
        /// Match return code to cancel condition
        /// </summary>
        public static bool MatchCancelCondition(int iRet, Update upd)
        {
            // Return codes are compared as decimal strings. A code in listBiosCan counts as cancel
            // for any package; listThkBios codes only for BIOS packages, recognised by a name
            // starting with bios_ ignoring case or by the BIOS type; 20 only for firmware
            // packages; the legacy list only for BIOS packages of the Legacy brand; and -1 also
            // when the first install command line mentions .msu.
            bool bRet = false;
            List<string> listBiosCan = new List<string>() { "1618", "-1073741510" };
            List<string> listThkBios = new List<string> { "-1", "-10", "10", "11" };
            List<string> listRevReason = new List<string> { "20" };
            List<string> listLegacy = new List<string> { "-1", "-10", "10", "11", "1", "2", "4", "1701", "1702" };

            // Example: code 10 from a package named BIOS_X matches listThkBios and returns true;
            // code 10 from a driver package matches no rule and returns false.
            bRet = listBiosCan.Contains(iRet.ToString()) ? true : bRet;
            if (listThkBios.Contains(iRet.ToString()))
            {
                if (upd.Package.Name.ToLower().StartsWith("bios_") || upd.Package.PackageType.Type == XmlPackageProcessor.PackageType.BIOS)
                {
                    bRet = true;
                }
            }
            if (listRevReason.Contains(iRet.ToString()))
            {
                if (upd.Package.Name.ToLower().StartsWith("fw_") || upd.Package.PackageType?.Type == XmlPackageProcessor.PackageType.FIRMWARE)
                {
                    bRet = true;
                }
            }
            if (upd?.Package?.Brand?.Type != null)
            {
                // Only the Legacy brand adds codes; every other brand falls to default with no
                // change.
                switch (upd.Package.Brand.Type)
                {
                    case XmlPackageProcessor.Brand.Legacy:
                        {
                            if (listLegacy.Contains(iRet.ToString()))
                            {
                                if (upd.Package.Name.ToLower().StartsWith("bios_") || upd.Package.PackageType.Type == XmlPackageProcessor.PackageType.BIOS)
                                {
                                    bRet = true;
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            if (iRet.ToString() == "-1")
            {
                if (upd?.Package?.Install?.Cmdline != null 
                    && upd.Package.Install.Cmdline.Length > 0 
                    && upd.Package.Install.Cmdline[0].Commad.ToLower().Contains(".msu"))
                {
                    bRet = true;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Update XML file that store information about critical update
        /// </summary>
        /// <param name="title"></param>
        private static void UpdateXML(string title)
        {
            // Only acts when Tools.IsWin8 is true and criticalupdates.xml exists in the session
            // folder under the app data folder.
            if (Tools.IsWin8())
            {
                string cxml = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session", "criticalupdates.xml");
                if (!File.Exists(cxml)) return;
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(cxml);
                    XmlNode node = null;
                    // The first criticalupdate element, at any depth under a criticalupdates
                    // element, with a title child equal to the given title is the one removed; the
                    // comparison is exact and case-sensitive.
                    foreach (XmlNode candidate in xmlDoc.DocumentElement.SelectNodes("//criticalupdates//criticalupdate"))
                    {
                        foreach (XmlNode titleNode in candidate.SelectNodes("title"))
                        {
                            if (node == null && titleNode.InnerText == title) node = candidate;
                        }
                    }
                    if (node != null)
                    {
                        // RemoveChild succeeds only when the match is a direct child of the root
                        // element; otherwise it throws and the empty catch leaves the file
                        // unchanged.
                        xmlDoc.DocumentElement.RemoveChild(node);
                        string count = xmlDoc.DocumentElement.GetAttribute("count");
                        int nCount = 0;
                        // The count attribute drops by one and never goes below 0: a missing or
                        // non-numeric count parses as 0, becomes -1 and is clamped back to 0.
                        // lastUpdate is written as year-month-day with two-digit month and day.
                        int.TryParse(count, out nCount);
                        nCount--;
                        if (nCount < 0) nCount = 0;
                        xmlDoc.DocumentElement.SetAttribute("count", nCount.ToString());
                        xmlDoc.DocumentElement.SetAttribute("lastUpdate", "" + DateTime.Now.Year + "-" + DateTime.Now.Month.ToString("00") + "-" + DateTime.Now.Day.ToString("00"));

                        xmlDoc.Save(cxml);
               
                        // The ETW message is logged only after the file was saved.
                        ETWLib objETWLib = new ETWLib();
                        objETWLib.Init();
                        objETWLib.LogMessage(string.Format("update install successful,title: {0}", title));
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Collects the paths CleanFolder keeps: external, license, readme and XML descriptor
        /// files, plus installer files only when KeepInstallerFile is YES ignoring case. Stored
        /// paths have doubled backslashes collapsed, and CleanFolder compares them with
        /// Directory.GetFiles results by exact, case-sensitive string equality.
        /// </summary>
        private void FillArrayList(ArrayList list, Update upd)
        {
            foreach (FileToDownloadBean bean in upd.GetExternalFiles())
            {
                if (!list.Contains(bean.LocalPath))
                    list.Add(bean.LocalPath.Replace(@"\\", @"\"));
            }

            //Check to exclude installer files 
            string keepInstFile = EnvironmentManager.Instance.KeepInstallerFile.ToUpper();
            if (keepInstFile == "YES")
            {
                foreach (FileToDownloadBean bean in upd.GetInstallerFiles())
                {
                    if (!list.Contains(bean.LocalPath))
                        list.Add(bean.LocalPath.Replace(@"\\", @"\"));
                }
            }
            
            foreach (FileToDownloadBean bean in upd.GetLicenseFiles())
            {
                if (!list.Contains(bean.LocalPath))
                    list.Add(bean.LocalPath.Replace(@"\\", @"\"));
            }
            foreach (FileToDownloadBean bean in upd.GetReadmeFiles())
            {
                if (!list.Contains(bean.LocalPath))
                    list.Add(bean.LocalPath.Replace(@"\\", @"\"));
            }
            foreach (FileToDownloadBean bean in upd.GetXmlDescriptorFile())
            {
                if (!list.Contains(bean.LocalPath))
                    list.Add(bean.LocalPath.Replace(@"\\", @"\"));
            }
        }

        private void CleanFolder(string dir, ArrayList arrList)
        {
            //check if a valid directory
            string tmpDir = dir.Replace(@"\\", @"\");
            if (tmpDir.EndsWith(@"\")) tmpDir = tmpDir.Substring(0, tmpDir.Length - 1);
            string pkgName = tmpDir.Substring(tmpDir.LastIndexOf(@"\") + 1);
            if (dir.Contains(@"session\Repository\" + pkgName))
            {
                // Every subdirectory is deleted regardless of the keep list, which only holds
                // files; a failed deletion is ignored and the next entry is tried.
                string[] list = Directory.GetDirectories(dir);
                if (list != null)
                {
                    foreach (string pathToDelete in list)
                    {
                        try
                        {
                            DiskUtilities.DeleteDirectory(pathToDelete);
                        }
                        catch { }
                    }
                }

                // Files are deleted unless their full path, as Directory.GetFiles returns it, is
                // in the keep list; delete errors are ignored.
                string[] files = Directory.GetFiles(dir);
                if (files != null)
                {
                    foreach (string fileName in files)
                    {
                        if (!arrList.Contains(fileName))
                        {
                            try
                            {
                                File.Delete(fileName);
                            }
                            catch { }
                        }
                    }
                }
            }
        }


        private int CountUpdateToShow(ArrayList updateList)
        {
            // Counts entries whose package is not hidden, and 0 for a null list; each entry must
            // be an Update with a Package.
            int number = 0;
            if (updateList != null)
            {
                foreach (object obj in updateList)
                {
                    if (!((Update)obj).Package.Hide)
                    {
                        number = number + 1;
                    }
                }
            }
            return number;
        }

        public static void Main()
        {
            // Writes and removes the startup registry entry twice in a row through a fresh
            // instance; when no call throws, the entry is absent at the end. Each call also moves
            // the working directory to the install directory.
            PackageInstallerProcess proce = new PackageInstallerProcess();

            proce.WriteInRegistry();
            proce.CleanRegistry();
            proce.WriteInRegistry();
            proce.CleanRegistry();
        }
    }
}
