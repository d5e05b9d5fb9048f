/*
 * Removes cached package data that no longer matches the session's catalogs, in one of two modes
 * chosen at construction. In RemovePackagesNotInCatalog mode, PreProcess first records each
 * source's requested updates in DeviceUpdateCacheManager. Start then deletes every folder under
 * the session Repository directory whose path the cache does not list. In
 * CleanInstallerInCataglPackage mode, Start deletes the installer files of cached packages that
 * are missing from the current request. PostProcess passes the request list through unchanged as
 * the response, and Cancel does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Util.Log;
using Telrevex.Util;

namespace Tvsu.Engine.Process
{
    class ObsoleteUpdateCleanUpProcess : AbstractProcess
    {
        private string GROUPPROCESSNAME = "HelpCenterGroup";
        private const string PROCESS_NAME = "ObsoleteUpdateCleanUpProcess";
        private FileCleanType executeType;
        /// <summary>
        /// Built once per process from the application data folder and reused by every instance.
        /// </summary>
        private static readonly string sessionFolder = EnvironmentManager.GetAppDataFolder() + "session";

        public ObsoleteUpdateCleanUpProcess(FileCleanType type)
        {
            executeType = type;
        }

        public override Tvsu.Sdk.Event.IEvent progress
        {
            get
            {
                return new Tvsu.Sdk.Event.CommonProcessEvent()
                {
                    ProcessName = processName,
                    GroupProcessName = GROUPPROCESSNAME
                };
            }
        }

        public override string processName
        {
            get { return PROCESS_NAME; }
        }

        public override string GroupProcessName
        {
            get { return GROUPPROCESSNAME; }
        }

        public override void Cancel()
        {

        }

        public override void PostProcess()
        {
            this.session.UpdateResponse = this.session.UpdateRequest;
        }

        public override void PreProcess()
        {
            // The cache is refreshed here so that, when Start compares folders against it, it
            // reflects the current request.
            if (executeType == FileCleanType.RemovePackagesNotInCatalog)
            {
                CachePackagesInCatalog();
            }
        }

        private void CachePackagesInCatalog()
        {
            // Groups the request by source, so each source's catalog entry is replaced with
            // exactly the updates requested from it.
            foreach (string source in this.session.Sources)
            {

                List<Update> upds = new List<Update>();
                foreach (Update update in this.session.UpdateRequest)
                {
                    if (update.Source == source)
                    {
                        upds.Add(update);
                    }
                }

                DeviceUpdateCacheManager.Instance.UpdatebyCatalog(source, upds);
            }
        }

        private void RemovePackagesNotInCatalog()
        {
            try
            {
                List<string> paths = DeviceUpdateCacheManager.Instance.GetAllUpdateLocalPaths();


                // Each repository folder is kept only if its full path matches one of the cached
                // local paths, ignoring case; all others are deleted.
                foreach (string folder in Directory.GetDirectories(Path.Combine(sessionFolder, "Repository")))
                {
                    bool hasExisted = false;
                    foreach (string path in paths)
                    {
                        if (String.Compare(folder, path, true) == 0)
                        {
                            hasExisted = true;
                        }
                    }

                    if (!hasExisted)
                    {
                        try
                        {
                            // A folder that cannot be deleted is logged and skipped, and the
                            // remaining folders are still processed.
                            Directory.Delete(folder, true);
                        }
                        catch (Exception ex)
                        {
                            TvsuLogger.Instance.Warning("exception when removing pacakge not in catalog, folder " + folder, ex);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //cache directory doesn't exist
            }

        }

        private void RemoveNotAvailablePackagesInstaller()
        {
            foreach (string source in this.session.Sources)
            {
                List<Update> upds = new List<Update>();
                foreach (Update update in this.session.UpdateRequest)
                {
                    if (update.Source == source)
                    {
                        upds.Add(update);
                    }
                }

                // Packages are matched by Id, so a cached package whose Id no longer appears in
                // the request for this source loses its installer files.
                foreach (Update package in DeviceUpdateCacheManager.Instance.GetUpdatesByCatalog(source))
                {
                    if (!upds.Any(item => item.Id == package.Id))
                    {
                        foreach (Telrevex.FileDownloader.FileToDownloadBean installer in package.GetInstallerFiles())
                        {
                            try
                            {
                                // Failures on single files are logged, and the remaining
                                // installers and packages are still processed.
                                File.Delete(installer.LocalPath);
                            }
                            catch (Exception ex)
                            {
                                TvsuLogger.Instance.Warning("exception when removing pacakge package installer, package " + package.Id + ", file:" + package.LocalPath + installer.LocalPath, ex);
                            }
                        }
                    }
                }
            }
        }

        public override void Start()
        {
            if (executeType == FileCleanType.RemovePackagesNotInCatalog)
            {
                RemovePackagesNotInCatalog();
            }
            else if (executeType == FileCleanType.CleanInstallerInCataglPackage)
            {
                RemoveNotAvailablePackagesInstaller();
            }
        }

    }
}
