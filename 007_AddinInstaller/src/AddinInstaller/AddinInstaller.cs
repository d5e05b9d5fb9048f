/*
 * During installation, runs a database table migration, then moves the newest timestamped folder
 * under each client's Experiences directory into that client's WebApps Packages\Legacy folder.
 * After the move, every top-level file in Legacy gets a file symbolic link in the client's WebApps
 * root. Uninstall removes reparse-point subfolders under the Preload directory. Failures are
 * logged, not rethrown, so the host never sees an exception from either step.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using Evritra.Vantage.Addin;
using Evritra.VantageService.Utilities;
using Vanara.PInvoke;

namespace Evritra.Vantage.Installer
{
    /// <summary>
    /// MEF composition exposes this class to the host as an IAddinInstallation, so no caller
    /// constructs it directly.
    /// </summary>
    [Export(typeof(IAddinInstallation))]
    public class AddinInstaller : IAddinInstallation
    {
        private readonly DbMigrationHelper _dbMigrateHelper = new DbMigrationHelper();

        public void Install(string previousVersion)
        {
            try
            {
                // The table migration runs first, so if it throws, the web app migration is
                // skipped and only the error is logged; previousVersion is used only in that log
                // message.
                _dbMigrateHelper.MigrateOriginTable();
                MigrateWebApps();
                LogUtil.Logger.Trace("Install catalog file success!");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while Install. previousVersion:{previousVersion}. ErrMsg: {ex.Message}");
            }
        }

        /*
         * lenovosoftware.startoptimization_8.0.19.0 used
         *  clientFolder="...\ProgramData\Evritra\Vantage\WebApps\lenovosoftware.startoptimization_bjiptwq1c4bry\Packages\Legacy"
         *  to load content, and it creates some new files in the folder.
         *  so we need to migrate files to the new clientFolder as below
         * clientFolder="...\ProgramData\Evritra\Vantage\WebApps\lenovosoftware.startoptimization_bjiptwq1c4bry\Packages\Legacy",
         * folder="...\ProgramData\Evritra\Vantage\Experiences\lenovosoftware.startoptimization_bjiptwq1c4bry\20201009-1542".
         */
        private static void MigrateWebApps()
        {
            try
            {
                // find all client folders
                //C:\ProgramData\Evritra\Vantage\Experiences\{ClientId}\{YYYYmmdd-HHmm}
                DirectoryInfo weAppsFolder = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lenovo\Vantage\Experiences\");
                // Each immediate subfolder's name is taken as the client id and reused to build
                // both the WebApps destination and the link paths.
                foreach (DirectoryInfo clientFolder in weAppsFolder.GetDirectories())
                {
                    string clientId = clientFolder.Name;
                    // find the last updated RunTimes folder
                    DirectoryInfo versionedFolder = (from it in clientFolder.GetDirectories("????????-????", SearchOption.TopDirectoryOnly)
                        where DateTime.TryParseExact(it.Name, "yyyyMMdd-HHmm",
                                  CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                        orderby DateTime.ParseExact(it.Name, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture)
                            descending
                        select it).FirstOrDefault();

                    if (versionedFolder != null)
                    {
                        string legacyFolder = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lenovo\Vantage\WebApps\" +
                                               clientId + @"\Packages\Legacy\");
                        // Directory.Move needs the destination's parent to exist, so the Packages
                        // folder is created here when missing; Legacy itself must not exist yet,
                        // or Move throws.
                        DirectoryInfo legacyParentFolder = new DirectoryInfo(legacyFolder).Parent;
                        if (legacyParentFolder != null && !legacyParentFolder.Exists)
                        {
                            FileSystemUtil.SystemSecureFolder.CreateFolder(legacyParentFolder.FullName);
                        }
                        // Any exception from the move or the link step lands in the outer catch,
                        // which ends the loop, so later clients are not processed in this run.
                        Directory.Move(versionedFolder.FullName, legacyFolder);
                        //create Symbolic-link files
                        CreateLinkFiles(clientId, legacyFolder);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Only files directly in Legacy are linked, not subfolders. For example, Legacy\index.html
        /// gets the link WebApps\{clientId}\index.html pointing back to it.
        /// </summary>
        private static void CreateLinkFiles(string clientId, string legacyFolder)
        {
            DirectoryInfo legacyDir = new DirectoryInfo(legacyFolder);
            foreach (FileInfo file in legacyDir.GetFiles())
            {
                //from:  C:\ProgramData\Evritra\Vantage\WebApps\{ClientId}\Packages\Legacy\**.*
                //to:  C:\ProgramData\Evritra\Vantage\WebApps\{ClientId}\**.*
                string targetFolderFile =
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lenovo\Vantage\WebApps\" +
                    clientId + @"\" + file.Name;
                CreateSymbolicLinkFile(targetFolderFile, file.FullName);
            }
        }

        // Creating a symbolic link
        // https://docs.microsoft.com/en-us/windows/win32/fileio/creating-symbolic-links
        // https://pinvoke.net/default.aspx/kernel32/CreateSymbolicLink.html
        // https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-createsymboliclinka
        private static void CreateSymbolicLinkFile(string linkFile, string targetFile)
        {
            try
            {
                // An existing file at the link path is deleted first, so the new link can take
                // that name.
                if (File.Exists(linkFile))
                {
                    File.Delete(linkFile);
                }
                // A flag value of 0 requests a file link rather than a directory link; the result
                // is read through GetLastError instead of the return value.
                Kernel32.CreateSymbolicLink(linkFile, targetFile, 0);
                Win32Error error = Kernel32.GetLastError();
                if (!error.Succeeded)
                {
                    LogUtil.Logger.Warn($@"Failed to Create Symbolic Link: {error}");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($@"Exception while create Symbolic Link. Exception: {e}");
            }
        }

        public void Uninstall()
        {
            CleanupSymbolLink();
        }

        private static void CleanupSymbolLink()
        {
            try
            {
                string link = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lenovo\Vantage\Preload";
                if (!Directory.Exists(link))
                {
                    return;
                }

                foreach (var sub in Directory.GetDirectories(link))
                {
                    // Only subfolders carrying the ReparsePoint attribute are removed; ordinary
                    // subfolders are left alone.
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0)
                    {
                        // A non-recursive Directory.Delete on a reparse point removes the link
                        // entry, not the folder it points to.
                        Directory.Delete(sub);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($@"Exception while cleanup symbol link folder.ErrMsg: {e.Message}");
            }
        }
    }
}
