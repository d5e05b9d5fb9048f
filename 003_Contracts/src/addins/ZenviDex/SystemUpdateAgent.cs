/*
 * Handles several contract requests on the partial SystemUpdateAgent class: merging ignored-update
 * choices into a saved XML list, restarting or shutting down Windows, and checking for available
 * updates. The update check runs the plugin controller's search and turns each found update into
 * an UpdateInformation record. It can then save the results to the plugin database and reports a
 * check-for-updates metric with timing and severity details. Before saving, it flags packages that
 * update history already shows as installed, keeping them in a problematic-packages XML file so
 * each such package is reported once. IsCheckingOrInstalling is set while a check runs and cleared
 * before it returns.
 */
using Common;
using Common.telrevex_util;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Vantage.RpcClient;
using Evritra.Vantage.SystemUpdateAddin;
using Evritra.Vantage.SystemUpdateAddin.PayloadTypes;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using Tvsu.Beans;
using Tvsu.Egather;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.FileDownloader;
using Telrevex.Mapping;
using Telrevex.Util;
using Telrevex.Util.Enum;
using Telrevex.XmlPackageProcessor;
using static Tvsu.Util.MetricEventFactory;
using Language = Telrevex.Mapping.Language;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {        
        #region SystemUpdate_IgnoredUpdateAPI
        /// <summary>
        /// Loads the stored ignored list, applies each request entry in order, writes the merged
        /// list to _IgnoredUpdatesXmlPath and returns it. IsIgnored is compared as an exact string,
        /// so only "true" adds and only "false" removes. Example: stored {A} with request
        /// [A:"false", B:"true", C:"TRUE"] gives {B}, and C is left out. A later entry for the same
        /// name can undo an earlier one in the same request.
        /// </summary>
        internal IgnoredUpdateResponse SetIgnoredUpdates(SetIgnoredUpdateRequest request)
        {
            var ignoredUpdateList = new IgnoredUpdateResponse();
			// The stored list is the base, so packages not named in the request keep their current
			// state.
			ignoredUpdateList = GetIgnoredUpdates();
			foreach (var update in request.IgnoredUpdates)
			{
                //new updatePackageID
				if (!ignoredUpdateList.IgnoredUpdates.Any(x => x.PackageName == update.PackageName) && (update.IsIgnored == "true"))
				{
					// Added only when no entry with this package name exists yet, so this step
					// adds no duplicate names.
					ignoredUpdateList.IgnoredUpdates.Add(update);
				}
				if (ignoredUpdateList.IgnoredUpdates.Any(x => x.PackageName == update.PackageName) && (update.IsIgnored == "false"))
				{
					// Removes the entry found by the same package-name match that the Any check
					// used.
					ignoredUpdateList.IgnoredUpdates.Remove(ignoredUpdateList.IgnoredUpdates.SingleOrDefault(x => x.PackageName == update.PackageName));
				}
			}

            // The whole merged list is serialized and overwrites the file, not just the changed
            // entries.
            string xmlResponseString = Serializer.Serialize(ignoredUpdateList);
            XDocument xmlResponse = XDocument.Parse(xmlResponseString == null ? string.Empty : xmlResponseString);
            xmlResponse.Save(_IgnoredUpdatesXmlPath);

            return ignoredUpdateList;
        }
        #endregion SystemUpdate_IgnoredUpdateAPI



        #region SystemUpdate_ExitWindowsAPI
        /// <summary>
        /// Method is matched case-insensitively against "restart" and "shutdown". A null request, a
        /// null Method or any other value leaves Status unset and does nothing. Success is recorded
        /// only after the ExitWindows call returns; if it throws, Status becomes Failure and the
        /// request and exception are logged at Info level.
        /// </summary>
        public ExitWindowsResponse DoExitWindows(ExitWindowsRequest requestXml)
        {
            ExitWindowsResponse response = new ExitWindowsResponse();
            try
            {
                if (requestXml != null && requestXml.Method != null)
                {
                    if (requestXml.Method.ToLower() == "restart")
                    {
                        ExitWindows.RestartSystem();
                        response.Status = Result.Success.ToString();
                    }
                    else if (requestXml.Method.ToLower() == "shutdown")
                    {
                        ExitWindows.ShutdownSystem();
                        response.Status = Result.Success.ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                response.Status = Result.Failure.ToString();
                logger.Info(string.Format("Exception while handling Do-ExitWindows contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
            }
            return response;
        }
        #endregion SystemUpdate_ExitWindowsAPI

        /// <summary>
        /// Reads sLanguage from the current user's International registry key, defaulting to "en"
        /// when the key cannot be loaded, and maps it through the mapping file's Languages table to
        /// its LPS value. Any exception during the lookup falls back to the ENU entry. The ENU
        /// lookup inside the catch is not itself guarded, so an error there reaches the caller.
        /// </summary>
        private string GetCurrentUserLanguage()
        {
            var assembly = Assembly.GetExecutingAssembly();
            MappingParser parser = null;
            parser = new MappingParser(EnvironmentManager.MappingInterfacePath);
            string languageValue = "en";            
            RegistryContainer registryContainer = new SystemContextRegistrySystem().LoadContainer("HKEY_CURRENT_USER\\Control Panel\\International");
            if (registryContainer != null)
            {
                languageValue = registryContainer.GetValue("sLanguage").GetValueAsString();
            }
            Language language;
            try
            {
                // "IND" is mapped to English unless the current app name is CURRENT_UAP_NAME; in
                // that case it goes through the normal lookup.
                if (languageValue == "IND" && UpateTaskListDataBase.Instance.CurrentAppName != CURRENT_UAP_NAME)
                {
                    language = parser.Languages["ENU"];
                    return language.LPS;
                }
                language = parser.Languages[languageValue];
                languageValue = language.LPS;
            }
            catch
            {
                language = parser.Languages["ENU"];
                languageValue = language.LPS;
            }
            return languageValue;
       
        }
        /// <summary>
        /// Searches for updates and returns them with Status set to the numeric ResultStatus as a
        /// string. A null request skips the search and returns a response with no Status and no
        /// metric. executeType selects what is searched; isCmdNeedFilter goes to the search;
        /// saveToDisk controls whether found updates are stored in the plugin database. The
        /// optional callback receives intermediate responses while the search runs.
        /// </summary>
        public async Task<UpdateInformationResponse> SystemUpdate_GetAvailableUpdates(UpdateInformationRequest requestXml, Action<Response> intermediateResponseFunction, ExecuteType executeType = ExecuteType.All, bool isCmdNeedFilter = true, bool saveToDisk = true)
        {


            
            UpdateInformationResponse response = new UpdateInformationResponse();
			IsCheckingOrInstalling = true;

            UpdateInformation[] result = null;
            bool isStoreAppMode = false;
            EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isStoreAppMode);
            // Times only the SearchUpdates call; if an exception occurs before it starts, the
            // metric reports zero seconds.
            var taskDurationTimer = new System.Diagnostics.Stopwatch();
            if (executeType == ExecuteType.Dock)
            {
                DockInfoResponse dockInfo = GetDockInfo("");
                List<dynamic> supportedDocks = USBDevInfo.GetLocalListSupportedDocks();
                // Dock mode is kept only when the connected dock's machine type appears in the
                // local supported-dock list; otherwise the search covers everything.
                executeType = supportedDocks.Any(supported => supported.machine_type == dockInfo.MachineType) ? executeType : ExecuteType.All;
            }
            try
            {


                if (requestXml != null)
                {
					// Only the presence of Language matters; its value is not used, and the
					// language is read from the user's registry instead.
					if (requestXml.Language != null)
					{
						Tvsu.Nls.NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                    }

					if (intermediateResponseFunction != null)
					{
						// Stored in the shared _getavailableupdatesdelegate field, so a later call
						// with a non-null callback replaces it.
						_getavailableupdatesdelegate = intermediateResponseFunction.Invoke;
					}

					EgatherManager.InvalidateEgather();
                    // Two maps, keyed by Id and by Update, both passed to SavePluginDatabase; only
                    // the first update seen for each Id goes into them.
                    Dictionary<string, Tvsu.Beans.Update> AvailableupdateList = new Dictionary<string, Tvsu.Beans.Update>();
                    Dictionary<Tvsu.Beans.Update, string> AvailableupdateListBackup = new Dictionary<Tvsu.Beans.Update, string>();
                    taskDurationTimer.Start();
                    ProgressThread.ResultStatus resultCode = await PluginController.Instance.SearchUpdates(SystemUpdate_GetAvailableUpdateCallBack, executeType, isCmdNeedFilter);
                    taskDurationTimer.Stop();
                    if (resultCode == ProgressThread.ResultStatus.Success)
                    {
                        var details = PluginController.Instance.UpdateDetails();
                        var updateList = details?.ToList();
                        // A successful search with null or empty details leaves Status unset and
                        // sends no check-for-updates metric.
                        if (updateList != null && updateList.Count() > 0)
                        {
                            // Sized to the list count; counter fills it in the same order as
                            // updateList.
                            result = new UpdateInformation[updateList.Count()];
                            uint counter = 0;
                            foreach (var update in updateList)
                            {
                                UpdateInformation updateInfo = new UpdateInformation();
                                updateInfo.PackageID = update.Id;

                               if(update.Detector != null && update.Detector.CoreqUpdates != null)
                                {
                                    
                                    var coreUpdates = update.Detector.CoreqUpdates;
                                    string coreqPackageID =  string.Empty;
                                    // Builds a comma-separated Id list: ids A and B give "A,B,"
                                    // and the trailing comma is then cut to "A,B". An empty coreq
                                    // array leaves an empty string.
                                    for (int i = 0; i < coreUpdates.Length; i++)
                                    {
                                        coreqPackageID = coreqPackageID + coreUpdates[i].Id + ",";
                                    }

                                    if (coreqPackageID.Length > 0)
                                    {
                                        coreqPackageID = coreqPackageID.Substring(0, coreqPackageID.Length - 1);
                                    }
                                    updateInfo.CoreqPackageID = coreqPackageID;                                    
                                }

                                updateInfo.PackageName = update.Package.Name;
                                updateInfo.PackageDesc = update.Title;
                                updateInfo.PackageVersion = update.Package.Version;
                                
                                updateInfo.CurrentInstalledVersion = update.Package.InstalledVersion;
                                updateInfo.Crc = update.XMLSHA256;
                                // The two parts are joined without adding a separator, so
                                // LocalPath's own ending decides whether this forms a valid path.
                                updateInfo.PackageDescPath = update.LocalPath + update.FileName;
                                updateInfo.Category = update.Category;

                                DateTime releaseDate = update.Package.ReleaseDate.Date;
                                // Month and day are padded to two digits, so month 3 and day 7
                                // give "-03-07" after the year.
                                updateInfo.PackageReleaseDate = releaseDate.Year + "-" + releaseDate.Month.ToString("00") + "-" + releaseDate.Day.ToString("00");
                                updateInfo.PackageVendor = update.Package.Vendor.VendorValue;
                                if (update.Package.PackageType != null)
                                {
                                    updateInfo.PackageType = update.Package.PackageType.Type.ToString();
                                }
                                if (update.Package.Severity != null)
                                {
                                    updateInfo.PackageSeverity = update.Package.Severity.Type.ToString();
                                }
                                if (update.Package.Reboot != null)
                                {
                                    updateInfo.PackageRebootType = update.Package.Reboot.Type.ToString();
                                }
                                updateInfo.PackageSize = update.DownloadSize.ToString();
                                updateInfo.DiskSpaceRequired = update.DiskSpaceNeeded.ToString();
                                updateInfo.PackageTips = update.Summary;
                                IList readmes = update.GetReadmeFiles();
                                // Only the first readme is used. An .html URL is passed on only
                                // when HTML readmes are supported; other extensions always are.
                                // The EndsWith match is case-sensitive, so ".HTML" counts as
                                // non-HTML.
                                if (readmes.Count > 0)
                                {
                                    Telrevex.FileDownloader.FileToDownloadBean readmeFile = (Telrevex.FileDownloader.FileToDownloadBean)readmes[0];
                                    if (readmeFile != null)
                                    {
                                        if (!readmeFile.ServerPath.EndsWith(".html") || EnvironmentManager.Instance.IsReadmeHtmlSupported)
                                        {
                                            updateInfo.ReadmeUrl = readmeFile.ServerPath;
                                        }
                                    }
                                }
                                IList licenses = update.GetLicenseFiles();
                                // Only the first license file's server path is reported.
                                if (licenses.Count > 0)
                                {
                                    Telrevex.FileDownloader.FileToDownloadBean licenseFile = (Telrevex.FileDownloader.FileToDownloadBean)licenses[0];
                                    if (licenseFile != null)
                                    {
                                        updateInfo.LicenseUrl = licenseFile.ServerPath;
                                    }
                                }
                                result[counter] = updateInfo;
                                // Duplicate Ids still appear in the result array, but only the
                                // first is kept in the maps saved to the database.
                                if (!AvailableupdateList.ContainsKey(update.Id))
                                {
                                    AvailableupdateList.Add(update.Id, update);
                                    AvailableupdateListBackup.Add(update, update.Id);
                                }
                                counter++;
                            }
                            if (result.Length == 0)
                            {
                                response.Status = System.Convert.ToUInt32(ProgressThread.ResultStatus.NoUpdatesNeeded).ToString();
                            }
                            else
                            {
                                // Here resultCode is Success, so its numeric value is returned.
                                response.Status = System.Convert.ToUInt32(resultCode).ToString();
                            }
                            response.UpdateInfo = result;
                            // Runs before the database save and is not affected by saveToDisk.
                            SendMetricOfProblematicPackage(result);
                            // When false, nothing found is persisted and check history is not
                            // updated, but metrics are still sent.
                            if (saveToDisk)
                            {
                                PluginDataBase.Instance.SavePluginDatabase(AvailableupdateList, AvailableupdateListBackup);
                                PluginDataBase.Instance.SaveCheckUpdateHistoy();
                            }

                            int updateCounts = result.Length;
                            int criticalCount = 0, recommendedCount = 0, optCount = 0;
                            // Counts only the three severities; updates with no severity or
                            // another type are not counted, so the three totals can add up to less
                            // than updateCounts.
                            foreach (var update in updateList)
                            {
                                if(update.Package.Severity != null)
                                {
                                    if (update.Package.Severity.Type == SeverityType.Critical)
                                    {
                                        criticalCount++;
                                    }
                                    else if (update.Package.Severity.Type == SeverityType.Recommended)
                                    {
                                        recommendedCount++;
                                    }
                                    else if (update.Package.Severity.Type == SeverityType.Optional)
                                    {
                                        optCount++;
                                    }
                                }
                               
                            }
                            // Example: one critical and two optional updates give
                            // "Crit=1,Rec=0,Opt=2".
                            var SeverityAgg = string.Format("Crit={0},Rec={1},Opt={2}", criticalCount.ToString(), recommendedCount.ToString(), optCount.ToString());

                            var eventParams = new CheckForUpdatesEventTaskParams
                            {
                                RepoType = MetricEventFactory.RepositoryType,
                                IsLoggedIn = EnvironmentManager.IsLIDLoggedIn,
                                VantageVersion = EnvironmentManager.CurrentUapVersion
                            };
                            var updateDescriptions = new List<CheckForUpdatesEventUpdateDescrption>();
                            // Uses the update's own Severity property, not the Package severity
                            // counted above.
                            foreach (var upd in updateList)
                            {
                                var updateDescr = new CheckForUpdatesEventUpdateDescrption();
                                updateDescr.UpdateId = upd.Id;
                                updateDescr.UpdateSeverity = upd.Severity;
                                updateDescriptions.Add(updateDescr);
                            }

                            NewMetricCollection.CheckForUpdates(MetricEventFactory.LaunchMode, updateCounts, eventParams, taskDurationTimer.Elapsed.TotalSeconds.ToString(), MetricEventFactory.Constants.TaskResult.SUCCESS.ToString(), updateDescriptions);
                        }
                    }
                    else
                    {
                        // On failure Status keeps the raw search code, apart from the remapping
                        // below.
                        response.Status = System.Convert.ToUInt32(resultCode).ToString();
                        
                        var errMsg = PluginController.Instance.ExceptionMessage();
                        // A download failure whose message is the connection error is reported as
                        // NetworkFailure, in both the response and the metric.
                        if ("unable to connect to the remote server" == errMsg.ToLower(CultureInfo.InvariantCulture) && ProgressThread.ResultStatus.FatalWhileDownloading == resultCode)
                        {
                            resultCode = ProgressThread.ResultStatus.NetworkFailure;
                            response.Status = System.Convert.ToUInt32(resultCode).ToString();
                        }

                        // Example: "FAILED-rc=networkfailure,reason=Unable to connect to the
                        // remote server"; the rc part is lowercased but the reason is not.
                        var failedReason = MetricEventFactory.Constants.TaskResult.FAILED.ToString() + "-rc=" + resultCode.ToString().ToLower(CultureInfo.InvariantCulture) + ",reason=" + errMsg;

                        // NoUpdatesNeeded counts as a successful check: history is saved, even
                        // when saveToDisk is false, and the metric is marked SUCCESS.
                        if (ProgressThread.ResultStatus.NoUpdatesNeeded == resultCode)
                        {
                            PluginDataBase.Instance.SaveCheckUpdateHistoy();
                            failedReason = MetricEventFactory.Constants.TaskResult.SUCCESS.ToString() + "-rc=" + ProgressThread.ResultStatus.NoUpdatesNeeded.ToString().ToLower(CultureInfo.InvariantCulture) + ",reason=" + errMsg;
                        }
                        var eventParams = new CheckForUpdatesEventTaskParams
                        {
                            RepoType = MetricEventFactory.RepositoryType,
                            IsLoggedIn = EnvironmentManager.IsLIDLoggedIn,
                            VantageVersion = EnvironmentManager.CurrentUapVersion
                        };
                        NewMetricCollection.CheckForUpdates(MetricEventFactory.LaunchMode, 0, eventParams, taskDurationTimer.Elapsed.TotalSeconds.ToString(), failedReason);
                        logger.Info(string.Format("Checking for updates result info:{0}",failedReason));
                    }

                }
            }
            catch (Exception ex)
            {
                // Prefers the controller's own error message and uses the exception message only
                // when that is null or empty.
                response.Status = System.Convert.ToUInt32(ProgressThread.ResultStatus.SystemExceptionOccurred).ToString();
                var errMsg = PluginController.Instance.ExceptionMessage();
                if (string.IsNullOrEmpty(errMsg))
                {
                    errMsg = ex.Message;
                }

                var failedReason = MetricEventFactory.Constants.TaskResult.FAILED.ToString() + "-rc=" +
                    ProgressThread.ResultStatus.SystemExceptionOccurred.ToString().ToLower(CultureInfo.InvariantCulture) + ",reason=" + errMsg;
              
                var eventParams = new CheckForUpdatesEventTaskParams
                {
                    RepoType = MetricEventFactory.RepositoryType,
                    IsLoggedIn = EnvironmentManager.IsLIDLoggedIn,
                    VantageVersion = EnvironmentManager.CurrentUapVersion
                };
                NewMetricCollection.CheckForUpdates(MetricEventFactory.LaunchMode, 0, eventParams, taskDurationTimer.Elapsed.TotalSeconds.ToString(), failedReason);

                logger.Info(string.Format("Exception while handling GetAvailableUpdates contract request.exception info:{0}", ex.ToString()));
            }

            // Both download-failure codes become UpdatesFailed for the caller. This runs after the
            // metrics, so the metrics keep the original code.
            if (response != null && response.Status == System.Convert.ToUInt32(ProgressThread.ResultStatus.FatalWhileDownloading).ToString())
            {
                response.Status = System.Convert.ToUInt32(ProgressThread.ResultStatus.UpdatesFailed).ToString();
            }
            if (response != null && response.Status == System.Convert.ToUInt32(ProgressThread.ResultStatus.NonFatalWhileDownloading).ToString())
            {
                response.Status = System.Convert.ToUInt32(ProgressThread.ResultStatus.UpdatesFailed).ToString();
            }
			// Reached after both the success path and a caught exception, so a new check can
			// start.
			IsCheckingOrInstalling = false;
            return response;

        }
        /// <summary>
        /// For each offered update whose PackageID appears in an update-history item that also has
        /// Status "Installed", sends a "Repeat occurrence" exception metric once. It then records
        /// the package with IsMetricSent so later checks skip it. Example: X is offered again
        /// although history shows it installed; the first check reports it and later checks stay
        /// silent. The problematic-packages file is rewritten on every call, even when nothing
        /// changed.
        /// </summary>
        internal void SendMetricOfProblematicPackage(UpdateInformation[] updates)
        {
            var vantageOutput = this.GetUpdateHistory();                       
            var problematicPackages = this.GetProblematicPackages();
            if (updates!=null&& vantageOutput?.UpdateHistoryList!=null)
            {
                foreach (var update in updates)
                {
                                       
                    // PackageID and Installed status must be on the same history item. The
                    // sent-check reads the list as it grows, so a second offer of the same package
                    // in one call is skipped.
                    if (vantageOutput.UpdateHistoryList.Any(x => 
                    x.UpdateAttributeItemList.Any(y=>y.name == "PackageID" && y.value == update.PackageID) && 
                    x.UpdateAttributeItemList.Any(y=>y.name=="Status" && y.value == "Installed")) && 
                    (!problematicPackages.ProblematicPackagesHistory.Any(x=>x.PackageID == update.PackageID && x.IsMetricSent)))
                    {

                        NewMetricCollection.Exception(new Tvsu.Util.MetricEventFactory.ExceptionEventTaskParams { ExceptionInfo = "Repeat occurrence: " + update.PackageID }, "");
                        problematicPackages.ProblematicPackagesHistory.Add(new ProblematicPackage() { PackageID = update.PackageID, IsMetricSent = true, Issue = "Repeat occurrence" });
                    }

                }
            }
            
            this.SetProblematicPackages(problematicPackages);
        }
        /// <summary>
        /// Reads the saved problematic-package list from _SentMetricOfPackage. A missing file gives
        /// an empty list. Any read or parse error also gives an empty list and logs an ERROR, so
        /// earlier sent markers are lost. The next SetProblematicPackages call then overwrites the
        /// file.
        /// </summary>
        internal ProblematicPackages GetProblematicPackages()
        {
            var outputObject = new ProblematicPackages();
            try
            {
                if (File.Exists(_SentMetricOfPackage))
                {
                    using (Stream xmlFile = File.OpenRead(_SentMetricOfPackage))
                    {
                        // The file is loaded as XML and its text is handed to the serializer to
                        // build the object.
                        outputObject = Serializer.Deserialize<ProblematicPackages>(
                            XDocument.Load(xmlFile).ToString());
                    }
                }
                else
                {
                    outputObject = new ProblematicPackages();
                }
            }
            catch (Exception)
            {
                outputObject = new ProblematicPackages();
                logger.Logger.Log(Telrevex.Util.Log.Level.ERROR, "Error reading file " + _SentMetricOfPackage);
            }
            return outputObject;
        }
    }
}
