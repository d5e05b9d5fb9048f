using System.Collections;
using Telrevex.Util;
using Telrevex.Util.Log;
using Tvsu.Beans;
using Tvsu.Util.Log;

namespace Tvsu.Gur
{
    /// <summary>
    /// What the rules say of one update on this machine: whether it is installed (DetectInstall), whether the
    /// machine meets its Dependencies, whether its detected version still needs it, and its co-requisites (the
    /// candidate updates it needs installed first) and children (the candidate updates that need it).
    /// </summary>
    public class UpdateDetector
    {
        private static TvsuLogger logger = TvsuLogger.Instance;

        private Update update;
        private Update[] coreqUpdates;
        private ArrayList childUpdates = new ArrayList();
        private bool detectInstalled;
        private bool detectDependence;
        private bool detectCriticalVersion = true;

        public UpdateDetector(Update update)
        {
            this.update = update;
        }

        /// <summary>
        /// The package is installed already.
        /// </summary>
        public bool DetectInstalled
        {
            get { return detectInstalled; }
        }

        /// <summary>
        /// The machine meets the package's dependencies.
        /// </summary>
        public bool DetectDependence
        {
            get { return detectDependence; }
        }

        /// <summary>
        /// The installed version that the package's DetectVersion finds is older than the package (or none is found).
        /// </summary>
        public bool DetectCriticalVersion
        {
            get { return detectCriticalVersion; }
        }

        /// <summary>
        /// The co-requisites; null when the update has none.
        /// </summary>
        public Update[] CoreqUpdates
        {
            get { return coreqUpdates; }
        }

        /// <summary>
        /// The candidate updates of which this update is a co-requisite.
        /// </summary>
        public Update[] ChildUpdates
        {
            get { return (Update[])childUpdates.ToArray(typeof(Update)); }
        }

        /// <summary>
        /// Takes the co-requisites the descriptor names (its _Coreq names) from the candidate updates, without
        /// evaluating any rule.
        /// </summary>
        public void LoadCoreqs()
        {
            SetCoreqs(GUR2.GetUpdateCoreqs(update));
        }

        /// <summary>
        /// Evaluates the package's rules on this machine. During its installation the package's install state is
        /// not detected again.
        /// </summary>
        public void LoadCoreqDependency(bool isFromInstallationProcess)
        {
            GUR2 gur = GUR2.CreateGur(update);
            string matchedHardwareId = string.Empty;
            if (!isFromInstallationProcess)
            {
                detectInstalled = gur.DetectInstall(ref matchedHardwareId);
            }

            matchedHardwareId = string.Empty;
            detectDependence = gur.EvaluateDependencies(true, ref matchedHardwareId, isFromInstallationProcess);
            if (gur.CoreqUpdates != null)
            {
                SetCoreqs(gur.CoreqUpdates);
            }

            if (update.Package.DetectVersion != null)
            {
                bool showFlag = true;
                string installedVersion = gur.GetInstalledVersion(ref showFlag);
                update.Package.InstalledVersion = showFlag ? installedVersion : string.Empty;
                detectCriticalVersion = !(gur.EvaluateDetectVersion(installedVersion)
                                          && LevelVersionParser.parseVersion(update.Package.Version + "^", installedVersion));
            }

            if (update.Package.SeverityOverride != null && update.Package.Severity != null)
            {
                bool isInboxDriver = false;
                if (gur.EvaluateSeverityOverride(ref isInboxDriver))
                {
                    update.Package.Severity.Type = update.Package.SeverityOverride.Type;
                }
            }

            logger.Logger.Log(Level.INFO, "Update " + update.Id + ": installed " + detectInstalled + ", dependencies met " + detectDependence
                                          + ", version needs it " + detectCriticalVersion + ", co-requisites " + (coreqUpdates == null ? 0 : coreqUpdates.Length));
        }

        /// <summary>
        /// Drops the co-requisites that are installed already: they need not come before this update.
        /// </summary>
        public void RemovedInstalledCoreqs()
        {
            if (coreqUpdates == null)
            {
                return;
            }
            ArrayList kept = new ArrayList();
            foreach (Update coreq in coreqUpdates)
            {
                if (coreq.Detector != null && coreq.Detector.DetectInstalled)
                {
                    coreq.Detector.childUpdates.Remove(update);
                }
                else
                {
                    kept.Add(coreq);
                }
            }
            coreqUpdates = kept.Count == 0 ? null : (Update[])kept.ToArray(typeof(Update));
        }

        /// <summary>
        /// Makes the updates this update's co-requisites, and this update their child.
        /// </summary>
        private void SetCoreqs(Update[] coreqs)
        {
            if (coreqUpdates != null)
            {
                foreach (Update coreq in coreqUpdates)
                {
                    if (coreq.Detector != null)
                    {
                        coreq.Detector.childUpdates.Remove(update);
                    }
                }
            }
            coreqUpdates = coreqs;
            if (coreqUpdates != null)
            {
                foreach (Update coreq in coreqUpdates)
                {
                    if (coreq.Detector == null)
                    {
                        coreq.Detector = new UpdateDetector(coreq);
                    }
                    if (!coreq.Detector.childUpdates.Contains(update))
                    {
                        coreq.Detector.childUpdates.Add(update);
                    }
                }
            }
        }
    }
}
