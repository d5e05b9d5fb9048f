using System.Text;
using Telrevex.XmlPackageProcessor;
using Tvsu.Util.Log;

namespace Tvsu.Util
{
    /// <summary>
    /// Logs the key steps of an update run: the phase and sub-phase it is in, the package being installed, and why
    /// a step failed, each failure line carrying that context.
    /// </summary>
    public class KeyProcessLogger
    {
        private static readonly KeyProcessLogger instance = new KeyProcessLogger();
        private readonly TvsuLogger logger = TvsuLogger.Instance;

        private UpdatePhase phase = UpdatePhase.Unknown;
        private UpdateSubPhase subPhase = UpdateSubPhase.Unknown;
        private string packageInfo = string.Empty;
        private string returnCode = string.Empty;

        public static KeyProcessLogger Instance
        {
            get { return instance; }
        }

        public void SetCurrentUpdatePhase(UpdatePhase updatePhase)
        {
            phase = updatePhase;
            subPhase = UpdateSubPhase.Unknown;
            logger.Info("[KeyProcess] phase: " + phase);
        }

        public void SetCurrentUpdateSubPhase(UpdateSubPhase updateSubPhase)
        {
            subPhase = updateSubPhase;
            logger.Info("[KeyProcess] phase: " + phase + ", sub-phase: " + subPhase);
        }

        public void SetCurrentInstallingPackageInfo(string id, string source, RebootType rebootType, string version, string title)
        {
            packageInfo = "package " + id + " (" + title + ", version " + version + ", reboot " + rebootType + ", from " + source + ")";
            returnCode = string.Empty;
            logger.Info("[KeyProcess] " + packageInfo);
        }

        public void SetCurrentInstallingPackageReturnCode(string rc)
        {
            returnCode = rc;
        }

        public void LogFailInfo(string reason)
        {
            LogFailInfo(reason, null);
        }

        /// <summary>
        /// Logs a failure of the current step with its phase, package and return code
        /// </summary>
        public void LogFailInfo(string reason, string rc)
        {
            StringBuilder line = new StringBuilder("[KeyProcess] failed in phase ").Append(phase).Append('/').Append(subPhase);
            if (packageInfo.Length > 0)
            {
                line.Append(", ").Append(packageInfo);
            }
            string code = rc ?? returnCode;
            if (!string.IsNullOrEmpty(code))
            {
                line.Append(", rc=").Append(code);
            }
            logger.Warning(line.Append(": ").Append(reason).ToString());
        }

        /// <summary>
        /// Logs how the current phase ended: a success, or a failure with its result and message
        /// </summary>
        public void LogPhaseInfo(Tvsu.Logic.ProgressThread.ResultStatus result, string message)
        {
            if (result == Tvsu.Logic.ProgressThread.ResultStatus.SUCCESS)
            {
                logger.Info("[KeyProcess] phase " + phase + "/" + subPhase + " succeeded");
            }
            else
            {
                LogFailInfo(result + (string.IsNullOrEmpty(message) ? string.Empty : ": " + message));
            }
        }

        public void LogDevCommConfighint(string hint)
        {
            logger.Info("[KeyProcess] " + hint);
        }
    }
}
