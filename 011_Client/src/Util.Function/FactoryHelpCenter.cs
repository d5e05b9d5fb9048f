/*
 * Chooses the help center process for one step of a run. The exact string "SUPPORTCENTER" selects
 * HelpCenterQuestProcess, and any other repository value selects HelpCenterIndexRepositoryProcess
 * with that value as its repository.
 */
using Tvsu.Environment;
using Tvsu.Engine.Process;

namespace Tvsu.Engine
{
    public class FactoryHelpCenter
    {
        private const string STR_SUPPORTCENTER = "SUPPORTCENTER";
        private const string LOCAL = "LOCAL";
        private const string SUPPORTCENTER = "SUPPORTCENTER";
        private EnvironmentManager env;

        public FactoryHelpCenter()
        {
            this.env = EnvironmentManager.Instance;
        }

        public IProcess GetHelpCenter(int index, int total, string strLocalRepository, Telrevex.Helpcenter.LocalRepository.searchingFolderDelegate sfDelegate, bool forDockFirmware = false, bool isNeedCmdFilter = true)
        {
            IProcess processToReturn = null;

            // The support center branch does not receive isNeedCmdFilter; only the repository
            // process gets it, along with the repository string.
            if (strLocalRepository == SUPPORTCENTER)
            {
                processToReturn = new HelpCenterQuestProcess(index, total, sfDelegate,forDockFirmware);
            }
            else
            {
                processToReturn = new HelpCenterIndexRepositoryProcess(index, total,  strLocalRepository, sfDelegate, forDockFirmware, isNeedCmdFilter);
            }
            return processToReturn;
        }
    }
}
