/*
 * Fetches one app package and its manifest for a client into a version folder, then publishes them
 * as symbolic links in the client's apps folder. Both files go first into a sibling "_temp"
 * folder. That folder is renamed to the version folder only after both downloads pass their hash
 * checks. Each file in it is then linked under AppsLocation/clientId, and the linked package is
 * validated. A failed validation deletes the links and the version folder, and the final existence
 * check reports that as failure. The fetch server comes from the client's cloud settings when
 * present, otherwise from the built-in base URL.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline
{
    public static class AppDownloader
    {
        private static string _packageBaseUrl = "https://packages.example/enm/vantage30/packages/apps/";

        public static bool DownloadApp(string clientId, AppComponent app)
        {
            try
            {
                var targetVersion = UpdateManager.ComposeTargetVersion(app);

                var targetFolder = Path.Combine(UpdateManager.AppsLocation, clientId, "Packages", app.Name, targetVersion.ToString());

                // Trailing separators are trimmed so the suffix extends the folder name instead of
                // producing a child folder named "_temp".
                var tempFolder = targetFolder.TrimEnd(@"\/".ToCharArray()) + "_temp";

                if (!SystemSecureFolder.CreateFolder(tempFolder))
                {
                    LogUtil.Logger.Error($"Failed to create {app.Name} Folder: {tempFolder}");
                    return false;
                }

                var server = GetFetchServer(clientId);
                var packageBaseUrl = _packageBaseUrl;

                if (server != null)
                {
                    // The server value is prefixed as-is, so it replaces only the host part of the
                    // default base URL.
                    packageBaseUrl = server + "/enm/vantage30/packages/apps/";
                }


                var downloadFrom = Path.Combine(tempFolder, app.FileName);
                // The remote name is built from app.Name and app.Version, e.g.
                // .../apps/abc/home-app-1.2.3.zip, while the local copy is saved under
                // app.FileName.
                var url = packageBaseUrl + clientId + "/" + app.Name + "-app-" + app.Version + ".zip";
                if (!HttpHelper.Download(url, downloadFrom, app.Hash))
                {
                    LogUtil.Logger.Error("WebAppsUpdate: Failed to Download " + url);
                    return false;
                }

                // The manifest shares the package's local path and URL with ".zip" replaced by
                // ".xml", and is checked against ManifestHash instead of Hash.
                var downloadFromXml = downloadFrom.Replace(".zip", ".xml");
                var urlXml = url.Replace(".zip", ".xml");
                if (!HttpHelper.Download(urlXml, downloadFromXml, app.ManifestHash))
                {
                    LogUtil.Logger.Error("WebAppsUpdate: Failed to Download " + urlXml);
                    return false;
                }

                // Directory.Move throws if the version folder already exists; that lands in the
                // catch below and returns false.
                Directory.Move(tempFolder, targetFolder);
                CreateLink(clientId, targetFolder);
                ValidateApp(clientId, app.FileName, targetFolder);
                // ValidateApp deletes the version folder when validation fails, so its absence
                // here is how a rejected package becomes false.
                if (!Directory.Exists(targetFolder))
                {
                    return false;
                }

                LogUtil.Logger.Info("WebAppsUpdate: Download apps: " + app.FileName);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Failed download app :{app}, error:{e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Settings are keyed by lower-cased Id, so clientId must already be lower case to match.
        /// Returns null when there are no settings or no entry for the client. Two Ids that differ
        /// only in case make ToDictionary throw.
        /// </summary>
        public static string GetFetchServer(string clientId)
        {
            var clientsCloudSettings = UpdateScheduler.GetClientsCloudSettings()?.ToDictionary(it => it.Id.ToLowerInvariant());
            if (clientsCloudSettings?.ContainsKey(clientId) != true)
            {
                return null;
            }

            return clientsCloudSettings[clientId].FetchServer;
        }

        /// <summary>
        /// Validates the package through its link at AppsLocation/clientId/appName, where appName
        /// is the package file name. On failure it removes the package and manifest links and then
        /// the whole version folder.
        /// </summary>
        private static void ValidateApp(string clientId, string appName, string targetFolder)
        {
            var appConfig = Path.Combine(UpdateManager.AppsLocation, clientId, appName);
            var appConfigManifest = appConfig.Replace(".zip", ".xml");
            if (!WebAppValidator.ValidateWebApp(appConfig))
            {
                LinkFileHelper.RemoveSymbolicLink(appConfig);
                LinkFileHelper.RemoveSymbolicLink(appConfigManifest);
                Directory.Delete(targetFolder, true);
                LogUtil.Logger.Error("WebAppsUpdate: File:" + appConfig + " is invalidated.");
            }
        }

        /// <summary>
        /// Links every file in the version folder by its own name into the client folder, replacing
        /// any link already there under that name.
        /// </summary>
        private static void CreateLink(string clientId, string targetFolder)
        {
            foreach (var file in new DirectoryInfo(targetFolder).GetFiles())
            {
                LinkFileHelper.CreateSymbolicLink(Path.Combine(UpdateManager.AppsLocation, clientId, file.Name), file.FullName);
            }
        }
    }
}
