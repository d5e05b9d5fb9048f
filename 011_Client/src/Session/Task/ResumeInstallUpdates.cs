/*
 * Task that runs only a PackageInstallerProcess, with no download step, and clears the CRC
 * failed-file cache before and after. Unlike InstallUpdatesTask, it leaves the session state,
 * request and deferred updates untouched.
 */
using System.Collections;
using Tvsu.Engine.Process;

namespace Tvsu.Engine.Task
{
    public class ContinueInstallUpdatesTask : Task
    {

        public override string Name
        {
            get
            {
                return "ContinueInstallUpdatesTask";
            }
        }

        public ContinueInstallUpdatesTask()
        {
            ProcessList = new ArrayList();
            PackageInstallerProcess fileinstaller = new PackageInstallerProcess();
            ProcessList.Add(fileinstaller);
        }

        public override void PostTask()
        {
            Telrevex.Util.EnvironmentUtilities.ClearCrcFailedFileCache();
        }

        public override void PreTask()
        {
            Telrevex.Util.EnvironmentUtilities.ClearCrcFailedFileCache();
        }
    }
}
