using System;
using System.Collections;
using Telrevex.Util;
using Telrevex.Util.Log;
using Telrevex.XmlPackageProcessor;
using Tvsu.Beans;
using Tvsu.Egather;
using Tvsu.Util.Log;

namespace Tvsu.Gur
{
    /// <summary>
    /// Evaluates a rule of a package descriptor (DetectInstall, Dependencies, SeverityOverride): an And is true when
    /// all its rules are, an Or when any is, a Not when its rule is not, and each detection method is evaluated by a
    /// DetectionMethodEvaluator on this machine's egather data. With co-requisites in use, the candidate updates that
    /// the _Coreq methods found are collected.
    /// </summary>
    public class RuleEvaluator
    {
        private static TvsuLogger logger = TvsuLogger.Instance;

        private DetectionMethodEvaluator detectionMethodEvaluator;
        private bool useCoreqs;
        private ArrayList coreqUpdates = new ArrayList();

        /// <param name="parser">The egather data of this machine.</param>
        /// <param name="useCoreqs">Whether the co-requisites met by _Coreq methods are collected.</param>
        /// <param name="isAfterInstall">Whether the rule is evaluated after an install (on the egather taken then).</param>
        public RuleEvaluator(EgatherParser parser, bool useCoreqs, bool isAfterInstall)
        {
            this.useCoreqs = useCoreqs;
            detectionMethodEvaluator = new DetectionMethodEvaluator(new EgatherDetectionMethods(parser, isAfterInstall));
        }

        /// <summary>
        /// Evaluates the rule of a DetectInstall, Dependencies or SeverityOverride element.
        /// </summary>
        /// <param name="isForSeverityOverride">An inbox driver does not meet a _Driver method of a severity override.</param>
        /// <param name="isInboxDriver">Set when a _Driver method met an inbox driver.</param>
        /// <param name="matchedHardwareId">The hardware id a _Driver method matched.</param>
        /// <param name="isFromInstallationProcess">Whether the install of the package asks (logged with the result).</param>
        /// <param name="logFailReason">Whether a failed detection method is logged as the reason the rule failed.</param>
        public bool EvaluateRule(IElement element, bool isForSeverityOverride, ref bool isInboxDriver, ref string matchedHardwareId, bool isFromInstallationProcess = false, bool logFailReason = false)
        {
            IRule rule = null;
            if (element is DetectInstallElement)
            {
                rule = ((DetectInstallElement)element).Rule;
            }
            else if (element is DependenciesElement)
            {
                rule = ((DependenciesElement)element).Rule;
            }
            else if (element is SeverityOverrideElement)
            {
                rule = ((SeverityOverrideElement)element).Rule;
            }
            else if (element is IRule)
            {
                rule = (IRule)element;
            }
            if (rule == null)
            {
                throw new ArgumentException(element.ElementName + " holds no rule.");
            }

            bool result = Evaluate(rule, isForSeverityOverride, ref isInboxDriver, ref matchedHardwareId, logFailReason);
            logger.Logger.Log(Level.INFO, element.ElementName + (isFromInstallationProcess ? " (installation)" : string.Empty) + " evaluated to " + result);
            return result;
        }

        /// <summary>
        /// The candidate updates that the _Coreq methods met (with co-requisites in use); null when none.
        /// </summary>
        public Update[] GetCoreqUpdates()
        {
            return coreqUpdates.Count == 0 ? null : (Update[])coreqUpdates.ToArray(typeof(Update));
        }

        private bool Evaluate(IRule rule, bool isForSeverityOverride, ref bool isInboxDriver, ref string matchedHardwareId, bool logFailReason)
        {
            switch (rule.RuleType)
            {
                case RuleType.And:
                    for (int i = 0; i < rule.Rules.Count; i++)
                    {
                        if (!Evaluate(rule.Rules[i], isForSeverityOverride, ref isInboxDriver, ref matchedHardwareId, logFailReason))
                        {
                            return false;
                        }
                    }
                    return true;

                case RuleType.Or:
                    for (int i = 0; i < rule.Rules.Count; i++)
                    {
                        if (Evaluate(rule.Rules[i], isForSeverityOverride, ref isInboxDriver, ref matchedHardwareId, logFailReason))
                        {
                            return true;
                        }
                    }
                    return false;

                case RuleType.Not:
                    // a rule that fails under Not is no failure of the whole: it is not logged as the reason
                    for (int i = 0; i < rule.Rules.Count; i++)
                    {
                        if (!Evaluate(rule.Rules[i], isForSeverityOverride, ref isInboxDriver, ref matchedHardwareId, false))
                        {
                            return true;
                        }
                    }
                    if (logFailReason)
                    {
                        Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed Not condition check", null);
                    }
                    return false;

                default:
                    bool result = detectionMethodEvaluator.EvalDetectionMethod(rule, isForSeverityOverride, ref isInboxDriver, ref matchedHardwareId, logFailReason);
                    if (result && useCoreqs && rule is _CoreqElement)
                    {
                        AddCoreqUpdate((_CoreqElement)rule);
                    }
                    return result;
            }
        }

        /// <summary>
        /// Adds the candidate update that a met _Coreq method names (by package name, and version or level).
        /// </summary>
        private void AddCoreqUpdate(_CoreqElement coreq)
        {
            if (GUR2.CandidateUpdates == null || coreq.Name == null)
            {
                return;
            }
            foreach (Update candidate in GUR2.CandidateUpdates)
            {
                bool isSameName = string.Equals(coreq.Name, candidate.Package.Name, StringComparison.OrdinalIgnoreCase);
                bool isInRange = null != coreq.Level
                    ? LevelVersionParser.parseLevel(coreq.Level, candidate.Package.Version)
                    : LevelVersionParser.parseVersion(coreq.Version, candidate.Package.Version);
                if (isSameName && isInRange)
                {
                    if (!coreqUpdates.Contains(candidate))
                    {
                        coreqUpdates.Add(candidate);
                    }
                    return;
                }
            }
        }
    }
}
