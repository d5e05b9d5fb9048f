using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telrevex.Util.Enum;
using Tvsu.Engine;
using Tvsu.Logic;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Closes the session still open (a search or a download and install) and marks the task idle, so that the run
        /// about to start, a scheduled one, checks afresh.
        /// </summary>
        private void CancelCurrentSessionBeforeCheckingForScheduleUpdate()
        {
            logger.Info("Cancel the current session before checking for updates");
            PluginController.Instance.Cancel("Search");
            PluginController.Instance.Cancel("Download");
            UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
            ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStart();
        }

        /// <summary>
        /// Searches the updates and downloads and installs those of the packages that the System Update plugin was asked
        /// to install before the add-in took over
        /// </summary>
        private Task SearchAndDownloadInstallUpdatesFromPluginMigration(IEnumerable<string> packageIds)
        {
            var request = new AutoUpdateRequest { Include = packageIds.ToArray() };
            return SearchAndDownloadInstallUpdates(ExecuteType.RequestAutoClient, null, false, GetScheduleUpdateOptions(), request);
        }
    }
}
