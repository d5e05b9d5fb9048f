/*
 * Builds the download step for an update run. The repository name decides whether files come from
 * the support center over HTTPS or from an index-based repository. The download type set when the
 * factory is created is passed only to the HTTPS process.
 */
using Telrevex.Util;

using Tvsu.Environment;
using Tvsu.Util;
using Tvsu.Beans;

using Tvsu.Engine.Process;

namespace Tvsu.Engine
{
    public class FactoryFileDownloader
    {
        private const string STR_SUPPORTCENTER = "SUPPORTCENTER";
        private const string LOCAL = "LOCAL";
        /// <summary>
        /// Handed unchanged to HttpsFileDownloaderProcess; the constructor defaults it to None.
        /// </summary>
        public enum Download_Type
        {
            XML = 0,
            None =1
        };
        Download_Type downloadType = Download_Type.None;
        private const string SUPPORTCENTER = "SUPPORTCENTER";
        private EnvironmentManager env;

        //default repository type
        public FactoryFileDownloader(Download_Type type = Download_Type.None)
        {
            this.env = EnvironmentManager.Instance;
            downloadType = type;            
        }

        /// <summary>
        /// Gets the file downloader needed for doing the process according 
        /// to the repository received in the parameters of execution.
        /// </summary>
        /// <returns></returns>
        public IProcess GetFileDownloader(string strLocalRepository)
        {
            IProcess processToReturn = null;

            // The comparison is exact and case-sensitive, so only "SUPPORTCENTER" selects HTTPS;
            // every other value, including "LOCAL", is passed as the repository argument of
            // IndexRepositoryDownloaderProcess.
            if (strLocalRepository == SUPPORTCENTER)
            {
                processToReturn = new HttpsFileDownloaderProcess(downloadType);
            }
            else
            {
                processToReturn = new IndexRepositoryDownloaderProcess(strLocalRepository);
            }

            return processToReturn;
        }
    }
}
