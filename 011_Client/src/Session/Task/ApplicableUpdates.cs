/*
 * Builds the update-search pipeline in PreTask. For each local repository it adds a help center,
 * an XML catalog downloader (plus a SUPPORTCENTER one when the repository is another), a
 * descriptor loader and the shared SessionStorageProcess. After those come a discriminator and two
 * cleanups, then per-repository non-XML downloaders, a recognizer and an installer cleanup.
 * IsContinued counts its calls against the repository count to decide whether the run goes on. The
 * CRC failed-file cache is cleared before and after the run.
 */
using System.Collections;
using Tvsu.Engine.Process;
using Tvsu.Util;
using Telrevex;

namespace Tvsu.Engine.Task
{

    public class ApplicableUpdatesTask : Task
    {
        private const string NAME = "ApplicableUpdatesTask";

        /// <summary>
        /// A single instance, sized by the repository count, is added after each repository's
        /// group, so the same object appears once per repository in ProcessList.
        /// </summary>
        private SessionStorageProcess psProc;

        private int nRepositories;
        /// <summary>
        /// Counts IsContinued calls. PreTask does not reset it, so the count carries over if this
        /// instance runs again.
        /// </summary>
        private int nErrorRepositories;
        private bool bForDockFirmware = false;
        private bool bIsCmdNeedFilter = true;

        public ApplicableUpdatesTask()
            : base()
        {
            ProcessList = new ArrayList();
        }

        public ApplicableUpdatesTask(bool forDockFirmware,bool isCmdNeedFilter)
            : base()
        {
            bForDockFirmware = forDockFirmware;
            bIsCmdNeedFilter = isCmdNeedFilter;
            ProcessList = new ArrayList();
        }
        public override string Name
        {
            get
            {
                return NAME;
            }
        }

        public override void PreTask()
        {
            Telrevex.Util.EnvironmentUtilities.ClearCrcFailedFileCache();
            Tvsu.Environment.EnvironmentManager envm = Tvsu.Environment.EnvironmentManager.Instance;

            string[] aryStrRepositories = envm.AryStrLocalRepositories;
            // With no repositories configured, ProcessList stays empty and nRepositories stays 0.
            if(aryStrRepositories==null)return;

            int repositoryLength = envm.AryStrLocalRepositories.Length;

            int index;

            nRepositories = repositoryLength;

            psProc = new SessionStorageProcess(repositoryLength);


            for (index = 0; index < repositoryLength; ++index)
            {
                // The help center receives its 1-based position and the total, for example 2 of 3.
                IProcess helpCenter = new FactoryHelpCenter().GetHelpCenter(index + 1, repositoryLength, aryStrRepositories[index], OnUpdateSearchingFolder, bForDockFirmware, bIsCmdNeedFilter);
                ProcessList.Add(helpCenter);

                IProcess downloader = new FactoryFileDownloader(FactoryFileDownloader.Download_Type.XML).GetFileDownloader(aryStrRepositories[index]);
                ProcessList.Add(downloader);

                // With repositories ["A", "SUPPORTCENTER"], the first group gets downloaders for A
                // and SUPPORTCENTER, and the second group only for SUPPORTCENTER.
                if (aryStrRepositories[index] != "SUPPORTCENTER")
                {
                    IProcess downloader1 = new FactoryFileDownloader(FactoryFileDownloader.Download_Type.XML).GetFileDownloader("SUPPORTCENTER");
                    ProcessList.Add(downloader1);
                }
                
                DescriptorLoaderProcess descriptorLoader = new DescriptorLoaderProcess(OnUpdateSearchingFolder);
                ProcessList.Add(descriptorLoader);
                ProcessList.Add(psProc);
            }

            PackageDescriminatorProcess descriminator = new PackageDescriminatorProcess();
            ProcessList.Add(descriminator);

            ObsoleteUpdateCleanUpProcess cleanProcess = new ObsoleteUpdateCleanUpProcess(FileCleanType.RemovePackagesNotInCatalog);
            ProcessList.Add(cleanProcess);

            CleanUpProcess cleaner = new CleanUpProcess();
            ProcessList.Add(cleaner);

            // The second pass uses Download_Type.None downloaders, again adding a SUPPORTCENTER
            // one after each other repository. These come after the catalog steps and cleanups.
            for (index = 0; index < repositoryLength; ++index)
            {
                IProcess downloader = new FactoryFileDownloader(FactoryFileDownloader.Download_Type.None).GetFileDownloader(aryStrRepositories[index]);
                ProcessList.Add(downloader);
                
                if (aryStrRepositories[index] != "SUPPORTCENTER")
                {
                    IProcess downloader1 = new FactoryFileDownloader(FactoryFileDownloader.Download_Type.None).GetFileDownloader("SUPPORTCENTER");
                    ProcessList.Add(downloader1);
                }
            }

            PackageRecognizerProcess recognizer = new PackageRecognizerProcess();
            ProcessList.Add(recognizer);

            ObsoleteUpdateCleanUpProcess cleanProcess2 = new ObsoleteUpdateCleanUpProcess(FileCleanType.RemoveInstaller);
            ProcessList.Add(cleanProcess2);
        }

        public override void PostTask()
        {
            Telrevex.Util.EnvironmentUtilities.ClearCrcFailedFileCache();
        }

        /// <summary>
        /// Each call counts as one more error. It returns false once the count reaches the
        /// repository count (for example, the third call with 3 repositories), and at once for a
        /// PackageRecognizerProcess.
        /// </summary>
        protected override bool IsContinued(IProcess iprocess)
        {
            ++nErrorRepositories;

            if (nErrorRepositories == nRepositories)
            {
                return false;
            }
            if(iprocess is PackageRecognizerProcess)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forwards folder names from help centers and descriptor loaders to spDelegate, if one is
        /// set.
        /// </summary>
        private void OnUpdateSearchingFolder(string folderName)
        {
            if (spDelegate != null)
                spDelegate(folderName);
        }
    }
}
