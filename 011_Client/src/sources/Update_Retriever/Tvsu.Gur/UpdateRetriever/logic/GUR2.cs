/*
 * Decides whether an update package applies to this machine by evaluating the rules in its XML
 * descriptor against gathered system data. An instance is built by one of the static factories,
 * which attach the package and a parser of gathered data. Callers then use the Evaluate methods,
 * DetectInstall or GetInstalledVersion, each of which reads the shared package and parser. When
 * the environment's debug flag is "YES", each evaluation also re-evaluates the matching node in a
 * debugger tree and logs it. A static list of candidate updates, shared by all instances, lets
 * co-requisites be resolved by package name.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Tvsu.Beans;
using Tvsu.Egather;
using Tvsu.Environment;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.Util.Log;

using Telrevex.XmlPackageProcessor;

namespace Tvsu.Gur
{
    /// <summary>
    /// This is the main class for applicability rules processing
    /// </summary>
    public class GUR2
    {   
        /// <summary>
        /// Process-wide logger singleton shared by every instance.
        /// </summary>
        private static TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Gathered system data handed to every RuleEvaluator and debugger; it can only be replaced
        /// through the EGatherParser setter, which rejects null.
        /// </summary>
        private EgatherParser egatherParser;
        /// <summary>
        /// Read only by EvaluateDetectInstall, which passes it to its RuleEvaluator.
        /// </summary>
        private bool isAfterInstall;
        /// <summary>
        /// Descriptor of the update under evaluation, set by SetXmlDescriptor or a factory; every
        /// evaluation method reads it, so it must be set first.
        /// </summary>
        private PackageElement package;
        /// <summary>
        /// Exists only when DebugEnable equals "YES" at construction; every debug block depends on
        /// that same check.
        /// </summary>
        private GurDebugger gD;
        private EnvironmentManager em;
        /// <summary>
        /// Co-requisite updates collected by the last EvaluateDependencies call, or null.
        /// </summary>
        private Update[] coreqUpdates = null;

        /// <summary>
        /// Static, so every instance and GetUpdateCoreqs see the same candidate list.
        /// </summary>
        static Update[] candidateUpdates;

        /// <summary>
        /// Reads the environment singleton once, so later changes to the debug flag only matter
        /// where em.DebugEnable is re-read.
        /// </summary>
        public GUR2()
        {

            em = EnvironmentManager.Instance;
            if (em.DebugEnable.Equals("YES"))
            {
                // The parser is still unset here, which is why each debug block assigns gD.Parser
                // again before evaluating a node.
                gD = new GurDebugger(EGatherParser);
            }
        }

        /// <summary>
        /// Swaps in another update's descriptor; the debugger is started with the bare file name,
        /// whereas the factories pass LocalPath combined with FileName.
        /// </summary>
        public void SetXmlDescriptor(Update ud)
        {
            package = ud.Package;
            if (em.DebugEnable.Equals("YES"))
            {
                gD.Start(ud.FileName);
            }
        }

        /// <summary>
        /// Rule passes when the version string differs from the empty string, so "1.0" gives true,
        /// "" gives false and a null argument also gives true.
        /// </summary>
        public bool EvaluateDetectVersion(string InstalledVersion)
        {
            logger.Logger.Log(Level.INFO, "Evaluating rule");
            bool result = false;
            try
            {
                result = (string.Empty != InstalledVersion);
            }
            catch (Exception ex)
            {
                logger.Logger.Log(Level.ERROR, "Error evaluating rule", ex);
                result = false;
            }
            logger.Logger.Log(Level.INFO, "Rule result: " + result.ToString());

            /**** Debugger lines ****/
            if (em.DebugEnable.Equals("YES"))
            {
                gD.Parser = EGatherParser;
                // Scans the debugger root's children for the DetectVersion node, re-evaluates it
                // against the compatible package, then overwrites its status with the real result
                // before logging.
                for (int i = 0; i < gD.root.GetSons().Length; i++)
                {
                    try
                    {
                        if (gD.root.GetSons()[i].Id.Equals("DetectVersion"))
                        {
                            gD.EvaluateNode(gD.root.GetSons()[i], package.compatiblePackage);
                            gD.root.GetSons()[i].Status = result;
                            gD.root.GetSons()[i].Eval = result.ToString();
                            String logTxt = System.Environment.NewLine + "-" + gD.root.Id
                                              + System.Environment.NewLine + gD.root.GetSons()[i].SonsString(1, 2);
                            gD.LogIt(logTxt);
                        }

                    }
                    catch (Exception e)
                    {
                        // Debugger failures are logged per node and never change the returned
                        // result.
                        logger.Severe("GurDebugger DetectVersion Exception!!!\n"
                                                 + e.Message + "\n" + e.StackTrace);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the installed version string as in the Xml descriptor.
        /// </summary>
        public string GetInstalledVersion(ref bool showflag)
        {
            String version = string.Empty;
            DetectVersionElement dv = package.DetectVersion;
            try
            {
                if (null != dv)
                {
                    showflag = dv.ShowFlag;
                    switch (dv.Type)
                    {
                        case DetectVersionType.DetectFileVersion:
                            // The first entry that yields a non-empty version wins. A version
                            // already on the element is used even when reading the file fails.
                            for (int i = 0; i < dv.DetectFileVersion.Length; i++)
                            {
                                StringBuilder verStr = new StringBuilder();
                                String comppath = Update.Substitute( dv.DetectFileVersion[i].FilePath );
                                // When the substituted path names the x86 program folder but no
                                // file is there, the same path under "program files" is tried
                                // instead.
                                if ((comppath.Contains("PROGRAM FILES (X86)")) && (!File.Exists(comppath)))
                                {
                                    comppath = comppath.Replace("PROGRAM FILES (X86)", "program files");
                                }

                                comppath = PathExpander.getExpandedPath(comppath);
                                if (VersionUtilities.GetVersionByFile(comppath, verStr))
                                {
                                    // Stores the detected version back on the descriptor element,
                                    // so later readers of the descriptor see it.
                                    dv.DetectFileVersion[i].Version = verStr.ToString();
                                }
                                if (null != dv.DetectFileVersion[i].Version && 0 < dv.DetectFileVersion[i].Version.Length)
                                {
                                    version = dv.DetectFileVersion[i].Version;
                                    break;
                                }
                            }
                            break;
                        case DetectVersionType.DetectInfVersion:
                            for (int i = 0; i < dv.DetectInfVersion.Length; i++)
                            {
                                StringBuilder verStr = new StringBuilder();                                
                                StringBuilder dateStr = new StringBuilder();
                                String pnpIdstr = dv.DetectInfVersion[i].PnPID;
                                //DriverStore
                                bool latestFromDriverStore = false;
                                if (VersionUtilities.GetVersionAndDateByPnPID(pnpIdstr, verStr, dateStr, ref latestFromDriverStore))
                                {
                                    dv.DetectInfVersion[i].Version = verStr.ToString();
                                }
                                if (null != dv.DetectInfVersion[i].Version && 0 < dv.DetectInfVersion[i].Version.Length)
                                {                                  
                                    // A version that comes from the driver store still ends the
                                    // search, but the method then reports an empty version instead
                                    // of it.
                                    if (latestFromDriverStore)
                                    {
                                        version = string.Empty;
                                    }
                                    else
                                    {
                                        version = dv.DetectInfVersion[i].Version;
                                    }
                                    break;
                                }                                
                            }
                            break;
                        case DetectVersionType.DetectRegistryVersion:
                            // Each key is split into an open key and a location before reading the
                            // named value; the first non-empty value is returned and is also
                            // stored on the element.
                            for (int i = 0; i < dv.DetectRegistryVersion.Length; i++)
                            {
                                string key = dv.DetectRegistryVersion[i].Key;
                                string valuename = dv.DetectRegistryVersion[i].ValueName;
                                string openKey = RegistryDetectionMethods.getOpenKey(key);
                                string keyLocation = RegistryDetectionMethods.getKeyLocation(key);
                                string regVersion = RegistryDetectionMethods.GetRegistryValueAsString(openKey, keyLocation, valuename);
                                if (null != regVersion && String.Empty != regVersion)
                                {
                                    dv.DetectRegistryVersion[i].Version = regVersion;
                                    version = regVersion;
                                    break;
                                }
                            }
                            break;
                        case DetectVersionType.DetectServiceVersion:
                            for (int i = 0; i < dv.DetectServiceVersion.Length; i++)
                            {
                                // Matches the service name case-insensitively against the gathered
                                // driver data. The break only leaves the inner loop, so a later
                                // entry that also matches overwrites the version.
                                foreach (EgatherParser.DriverInformation drv in egatherParser.DriverInfo)
                                {
                                    if ((string.Compare(dv.DetectServiceVersion[i].ServiceName, drv.ServiceName, true, System.Globalization.CultureInfo.InvariantCulture) == 0) && string.Empty != drv.ServiceVersion)
                                    {
                                        // Normalises the gathered version, for example "6, 1,
                                        // 7601, 0" becomes "6.1.7601.0".
                                        version = drv.ServiceVersion.Replace(",", ".").Replace(" ", ""); break;
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Logger.Log(Level.ERROR, "Error get installed version", ex);
                // Reports the failure as a metric with the detect method, the exception type and
                // message, and the update id and first title.
                MetricEventFactory.ApplicabilityExceptionTaskParams p = new MetricEventFactory.ApplicabilityExceptionTaskParams{ ElementName = "DetectVersion" };
                p.DetectMethod = dv.Type.ToString();
                p.ExceptionInfo = ex.GetType() + "," + ex.Message;
                p.UpdateId = package.Id;
                p.UpdateName = package.Title.Descs[0].Value;
                NewMetricCollection.ApplicabilityException(p);
            }

            return version;
        }

        /// <summary>
        /// Call <EvaluateDetectInstall> only or Dependencies rule only old version.
        /// </summary>
        public bool DetectInstall(ref string matchedHardwareId, bool logFailReason = false)
        {
            bool result = false;

            if (IsExistDetectInstall())
            {
                if (EvaluateDetectInstall(ref matchedHardwareId, false, logFailReason))
                {
                    result = true;
                }
            }
            else
            {
                if (!EvaluateDependencies(true, ref matchedHardwareId, false, logFailReason))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// True only when the package has a DetectInstall element that carries a rule.
        /// </summary>
        public bool IsExistDetectInstall()
        {
            bool isExist = false;
            DetectInstallElement detectinstall = package.DetectInstall;
            if (detectinstall != null && detectinstall.Rule != null)
            {
                isExist = true;
            }
            return isExist;
        }

        public bool EvaluateDetectInstall(ref string matchedHardwareId, bool isFromInstallationProcess = false, bool logFailReason = false)
        {
            logger.Logger.Log(Level.INFO, "Evaluating rule");
            bool result = false;
            try
            {
                // Cleared before evaluating so that, if evaluation throws, the metric reports only
                // the detect method set during this evaluation.
                EnvironmentManager.Instance.CurrentDetectMethod = string.Empty;
                RuleEvaluator evaluator = new RuleEvaluator(egatherParser, false, isAfterInstall);
                DetectInstallElement detectinstall = package.DetectInstall;
                if (detectinstall != null && detectinstall.Rule != null)
                {
                    // An Or rule with no child rules is skipped, leaving the result false.
                    if (detectinstall.Rule.RuleType != RuleType.Or || detectinstall.Rule.Rules.Count > 0)
                    {
                        bool inBoxDriver = false;
                        // The inbox-driver flag is required by the evaluator but discarded here;
                        // matchedHardwareId is passed through to the caller.
                        result = evaluator.EvaluateRule(detectinstall, false, ref inBoxDriver, ref matchedHardwareId, isFromInstallationProcess, logFailReason);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Logger.Log(Level.ERROR, "Error evaluating rule", ex);
                result = false;
                if (package != null)
                {
                    NewMetricCollection.ApplicabilityException(new MetricEventFactory.ApplicabilityExceptionTaskParams
                    {
                        ElementName = "DetectInstall",
                        DetectMethod = EnvironmentManager.Instance.CurrentDetectMethod,
                        ExceptionInfo = ex.GetType() + "," + ex.Message,
                        UpdateId = package.Id,
                        UpdateName = package.Title.Descs[0].Value
                    });
                }
                // Cleared again so the failed method does not linger in the shared environment
                // state.
                EnvironmentManager.Instance.CurrentDetectMethod = string.Empty;
            }
            logger.Logger.Log(Level.INFO, "Rule result: " + result.ToString());


            /**** Debugger lines ****/
            if (em.DebugEnable.Equals("YES"))
            {
                gD.Parser = EGatherParser;
                int len = gD.root.GetSons().Length;
                for (int i = 0; i < len; i++)
                {
                    try
                    {
                        // The package check guards the call to compatiblePackage; exceptions are
                        // caught per node and only logged.
                        if (gD.root.GetSons()[i].Id.Equals("DetectInstall") && package != null)
                        {
                            gD.EvaluateNode(gD.root.GetSons()[i], package.compatiblePackage);
                            gD.root.GetSons()[i].Status = result;
                            gD.root.GetSons()[i].Eval = result.ToString();
                            string logTxt = System.Environment.NewLine + "-" + gD.root.Id + System.Environment.NewLine + gD.root.GetSons()[i].SonsString(1, 2);
                            gD.LogIt(logTxt);
                        }

                    }
                    catch (Exception e)
                    {
                        logger.Severe("GurDebugger DetectInstall Exception!!!\n"
                                                 + e.Message + "\n" + e.StackTrace);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Evaluates the SeverityOverride rule with the evaluator's second flag set to true, never
        /// using co-requisites or after-install data. The inbox-driver result is returned through
        /// the ref argument, and the matched hardware id is discarded.
        /// </summary>
        public bool EvaluateSeverityOverride(ref bool isInboxDriver, bool logFailReason = false)
        {
            logger.Logger.Log(Level.INFO, "Evaluating rule");
            bool result = false;
            try
            {
                RuleEvaluator evaluator = new RuleEvaluator(egatherParser, false, false);
                SeverityOverrideElement detectinstall = package.SeverityOverride;
                if (detectinstall != null && detectinstall.Rule != null)
                {
                    // As with DetectInstall, an empty Or rule is not evaluated and the result
                    // stays false.
                    if (detectinstall.Rule.RuleType != RuleType.Or || detectinstall.Rule.Rules.Count > 0)
                    {
                        string matchedHardwareId = string.Empty;
                        result = evaluator.EvaluateRule(detectinstall, true, ref isInboxDriver, ref matchedHardwareId, false, logFailReason);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Logger.Log(Level.ERROR, "Error evaluating rule", ex);
                result = false;
            }
            logger.Logger.Log(Level.INFO, "Rule result: " + result.ToString());


            /**** Debugger lines ****/
            if (em.DebugEnable.Equals("YES"))
            {
                gD.Parser = EGatherParser;
                for (int i = 0; i < gD.root.GetSons().Length; i++)
                {
                    try
                    {
                        if (gD.root.GetSons()[i].Id.Equals("SeverityOverride"))
                        {
                            gD.EvaluateNode(gD.root.GetSons()[i], package.compatiblePackage);
                            gD.root.GetSons()[i].Status = result;
                            gD.root.GetSons()[i].Eval = result.ToString();
                            String logTxt = System.Environment.NewLine + "-" + gD.root.Id
                                              + System.Environment.NewLine + gD.root.GetSons()[i].SonsString(1, 2);
                            gD.LogIt(logTxt);
                        }

                    }
                    catch (Exception e)
                    {
                        logger.Severe("GurDebugger SeverityOverride Exception!!!\n"
                                                 + e.Message + "\n" + e.StackTrace);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Starts from true, so a package without a Dependencies rule, or with an empty Or rule,
        /// counts as satisfied; an exception makes it false.
        /// </summary>
        public bool EvaluateDependencies(bool useCoreqs, ref string matchedHardwareId, bool isFromInstallationProcess = false, bool logFailReason = false)
        {
            logger.Logger.Log(Level.INFO, "Evaluating rule");
            // Reset first so CoreqUpdates never shows a list left over from an earlier call.
            coreqUpdates = null;
            bool result = true;
            try
            {
                EnvironmentManager.Instance.CurrentDetectMethod = string.Empty;
                RuleEvaluator evaluator = new RuleEvaluator(egatherParser, useCoreqs, false);
                DependenciesElement dependencies = package.Dependencies;
                if (dependencies != null && dependencies.Rule != null)
                {
                    if ((dependencies.Rule.RuleType != RuleType.Or || dependencies.Rule.Rules.Count > 0))
                    {
                        bool inBoxDriver = false;
                        result = evaluator.EvaluateRule(dependencies, false, ref inBoxDriver, ref matchedHardwareId, isFromInstallationProcess, logFailReason);
                        // Only filled when the rule was actually evaluated; it stays null when the
                        // rule is skipped or evaluation throws.
                        coreqUpdates = evaluator.GetCoreqUpdates();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Logger.Log(Level.ERROR, "Error evaluating rule", ex);
                result = false;
                if (package != null)
                {
                    NewMetricCollection.ApplicabilityException(new MetricEventFactory.ApplicabilityExceptionTaskParams
                    {
                        ElementName = "Dependencies",
                        DetectMethod = EnvironmentManager.Instance.CurrentDetectMethod,
                        ExceptionInfo = ex.GetType() + "," + ex.Message,
                        UpdateId = package.Id,
                        UpdateName = package.Title.Descs[0].Value
                    });
                }
                // Cleared so the failed method does not linger in the shared environment state.
                EnvironmentManager.Instance.CurrentDetectMethod = string.Empty;
            }
            logger.Logger.Log(Level.INFO, "Rule result: " + result.ToString());


            /**** Debugger lines ****/
            if (em.DebugEnable.Equals("YES"))
            {
                try
                {
                    // Unlike the other debug blocks, this one checks for a missing debugger and
                    // wraps the whole loop, so one failing node stops the scan.
                    if (gD != null)
                    {
                        gD.Parser = EGatherParser;
                        int len = gD.root.GetSons().Length;
                        for (int i = 0; i < len; i++)
                        {
                            if (gD.root.GetSons()[i].Id.Equals("Dependencies") && package != null)
                            {
                                gD.EvaluateNode(gD.root.GetSons()[i], package.compatiblePackage);
                                gD.root.GetSons()[i].Status = result;
                                gD.root.GetSons()[i].Eval = result.ToString();
                                String logTxt = System.Environment.NewLine + "-" + gD.root.Id + System.Environment.NewLine + gD.root.GetSons()[i].SonsString(1, 2);
                                gD.LogIt(logTxt);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Severe("GurDebugger Dependecies Exception!!!\n"
                                             + e.Message + "\n" + e.StackTrace);
                }

            }
            return result;
        }

        /// <summary>
        /// This method reads the CoreqNames attribute of the descriptor and returns the updates
        /// contained within this attribute.
        /// </summary>
        /// <param name="update"></param>
        public static Update[] GetUpdateCoreqs(Update update)
        {
            if (null != CandidateUpdates)
            {
                ArrayList coReqs = new ArrayList();
                // The descriptor path is built by plain concatenation, unlike the Path.Combine
                // used by the factories.
                CoreqLoader cl = new CoreqLoader(update.LocalPath + update.FileName);
                string[] coreqNames = cl.CoreqNames;
                if (coreqNames != null)
                {
                    foreach (string coReq in coreqNames)
                    {
                        foreach (Update curUpdate in CandidateUpdates)
                        {
                            // An update is never counted as its own co-requisite, and IndexOf
                            // keeps a candidate from being added twice when two names match it.
                            if (!Object.ReferenceEquals(curUpdate, update))
                            {
                                if ((curUpdate.Package.Name.ToLower() == coReq.ToLower()) && coReqs.IndexOf(curUpdate) < 0)
                                {
                                    coReqs.Add(curUpdate); break;
                                }
                            }
                        }
                    }
                    if (0 >= coReqs.Count) return null;
                    return coReqs.ToArray(typeof(Update)) as Update[];
                }
                else return null;
            }
            else return null;
        }

        /// <summary>
        /// Builds an evaluator over the full gathered data. The working directory is saved first
        /// and restored on success and on failure, so any change made while loading is undone.
        /// </summary>
        public static GUR2 CreateGur(Update update)
        {
            String curPath = System.Environment.CurrentDirectory;
            GUR2 gur = new GUR2();
            try
            {
                gur.package = update.Package;
                gur.EGatherParser = EgatherManager.Egather;
                if (gur.em.DebugEnable.Equals("YES") && gur.gD != null)
                {
                    gur.gD.Start(Path.Combine(update.LocalPath, update.FileName));
                }
            }
            catch (Exception e)
            {
                System.Environment.CurrentDirectory = curPath;
                logger.Logger.Log(Level.ERROR,"There was a problem creating the GUR2 object");
                // The original exception is wrapped, keeping only its stack trace text.
                throw new GurException(e.StackTrace);
            }
            System.Environment.CurrentDirectory = curPath;
            return gur;
        }


        /// <summary>
        /// Uses the parser gathered after installation and never starts the debugger;
        /// IsAfterInstall is not set here, so it stays false unless the caller sets it.
        /// </summary>
        public static GUR2 CreateGurAfterInstall(Update update)
        {
            String curPath = System.Environment.CurrentDirectory;
            GUR2 gur = new GUR2();
            try
            {
                gur.package = update.Package;
                gur.EGatherParser = EgatherManager.EgatherAfterInstall;
            }
            catch (Exception e)
            {
                System.Environment.CurrentDirectory = curPath;
                logger.Logger.Log(Level.ERROR, "There was a problem creating the GUR2 object after install");
                throw new GurException(e.StackTrace);
            }
            System.Environment.CurrentDirectory = curPath;
            return gur;
        }

        /// <summary>
        /// When bFullEgather is false no parser is attached, and evaluations run with whatever
        /// parser is set later.
        /// </summary>
        public static GUR2 CreateGur(Update update, bool bFullEgather = true)
        {
            String curPath = System.Environment.CurrentDirectory;
            GUR2 gur = new GUR2();
            try
            {
                gur.package = update.Package;
                if (bFullEgather)
                {
                    gur.EGatherParser = EgatherManager.Egather;
                }
                if (gur.em.DebugEnable.Equals("YES"))
                {
                    gur.gD.Start(Path.Combine(update.LocalPath, update.FileName));
                }
            }
            catch (Exception e)
            {
                System.Environment.CurrentDirectory = curPath;
                logger.Logger.Log(Level.ERROR, "There was a problem creating the GUR2 object");
                throw new GurException(e.StackTrace);
            }
            System.Environment.CurrentDirectory = curPath;
            return gur;
        }

        /// <summary>
        /// Must be filled before GetUpdateCoreqs can return anything.
        /// </summary>
        public static Update[] CandidateUpdates
        {
            get
            {
                return candidateUpdates;
            }
            set
            {
                candidateUpdates = value;
            }
        }

        /// <summary>
        /// Result of the most recent EvaluateDependencies call; read it after that call.
        /// </summary>
        public Update[] CoreqUpdates
        {
            get
            {
                return coreqUpdates;
            }
        }

        /// <summary>
        /// Assigning null throws and keeps the current parser unchanged.
        /// </summary>
        public EgatherParser EGatherParser
        {
            get
            {
                return egatherParser;
            }
            set
            {
                if(value==null)
                {
                    throw new NullReferenceException("Parser cannot be null");
                }

                egatherParser = value;
            }
        }

        /// <summary>
        /// Set by the caller before EvaluateDetectInstall to have its rules evaluated in
        /// after-install mode.
        /// </summary>
        public bool IsAfterInstall
        {
            get
            {
                return isAfterInstall;
            }
            set
            {
                isAfterInstall = value;
            }
        }
    }
}
