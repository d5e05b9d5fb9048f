/*
 * Gathers machine and language facts at scan start and stores them in the shared
 * EnvironmentManager. Start first lets a properties file short-cut the work, then reads the
 * machine data from eGather and maps the OS and the user's language through the mapping interface.
 * It also reads the native UI language and the dock machine type before copying everything into
 * EnvironmentManager. Cancel only raises a flag; ThrowIfCancelled, called between steps, turns it
 * into a UserCancelException. A milestones counter out of 13 drives the reported progress.
 */
namespace Tvsu.Engine.Process
{
    using System;
    using System.Globalization;
    using Tvsu.Beans;
    using Tvsu.Egather;
    using Tvsu.Engine;
    using Tvsu.Environment;
    using Tvsu.Sdk.Event;
    using Tvsu.Util;
    using Tvsu.Util.Log;
    using Telrevex.Mapping;
    using Common.telrevex_util;
    using Telrevex.Util;
    using Telrevex.XmlPackageProcessor;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.ServiceProcess;
    using System.Diagnostics;

    using Level = Telrevex.Util.Log.Level;

    public class HelloProcess : AbstractProcess
    {
        #region PUBLIC FUNCTIONS

        /// <summary>
        /// Returns the system default UI language as a LANGID, used on pre-Vista systems.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        [System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]
        static public extern int GetSystemDefaultUILanguage();


        /// <summary>
        /// Fills the buffer with preferred UI languages in the format chosen by dwFlags; available
        /// from Windows Vista on.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        [System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]
        public static extern bool
        GetSystemPreferredUILanguages(
            uint dwFlags,
            ref ulong pulNumLanguages,
            System.Text.StringBuilder pwszLanguagesBuffer,
            ref ulong pcchLanguagesBuffer
            );


          
        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Initializes a new instance of the <see cref="HelloProcess"/> class.
        /// </summary>
        public HelloProcess()
        {
        }
        #endregion

        #region CONSTANTS

        private const string PROCESS_NAME = "HelloProcess";
        private const string GROUP_PROCESS_NAME = "HelloGroup";

        private const string YES = "YES";
        private const string INTERNATIONAL_KEY = @"Control Panel\International";
        private const string SLANGUAGE_VALUE = "sLanguage";

        #endregion

        #region MEMBERS

        private bool cancel = false;
        /// <summary>
        /// Step counter read by progress; Start raises it and also sets it directly at fixed
        /// points.
        /// </summary>
        private int milestones;
        private const int TOTAL_MILESTONES = 13;

        // IMPORTANT: Do not initialize singleton in the constructor because in
        // the class hierarchy, the constructor is called before the class members.
        private static EnvironmentManager em = EnvironmentManager.Instance;
        private Tvsu.Util.Log.TvsuLogger logger = TvsuLogger.Instance;

        private const string HTTP_HELLO_IDENTIFIER = "TVSUWeb/2";

        private const string INVALID_MTM_TEXT = "INVALID";

        private const string UACProcessName = "UACExecuter";

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Gets the progress.
        /// </summary>
        /// <value>The progress.</value>
        public override IEvent progress
        {
            get
            {
                //creates the event according to the actual state of the process
                CommonProcessEvent ev = new CommonProcessEvent();
                ev.ProcessName = processName;
                ev.GroupProcessName = this.GroupProcessName;

                //total milestones indicates if the process has finished
                if (milestones == TOTAL_MILESTONES)
                {
                    ev.Progress = 100;
                    return ev;
                }

                // For example 7 milestones report (int)(7 / 13 * 100) = 53.
                ev.Progress = (int)((double)milestones / (double)TOTAL_MILESTONES * 100.0);
                return (IEvent)ev;
            }
        }

        /// <summary>
        /// Gets the name of the process.
        /// </summary>
        /// <value>The name of the process.</value>
        public override string processName
        {
            get { return PROCESS_NAME; }
        }

        /// <summary>
        /// Gets the name of the group process.
        /// </summary>
        /// <value>The name of the group process.</value>
        public override string GroupProcessName
        {
            get { return GROUP_PROCESS_NAME; }
        }

        /// <summary>
        /// Reads the sLanguage value under the current user's International key on each access;
        /// null when the key or value is missing or any error occurs.
        /// </summary>
        private static string InternationalValue
        {
            get
            {
                string value = null;
                try
                {
                    SystemContextRegistrySystem system = new SystemContextRegistrySystem();
                    RegistryContainer userInternationalContainer = system.LoadContainer(@"HKEY_CURRENT_USER\" + INTERNATIONAL_KEY);
                    if (null != userInternationalContainer)
                    {
                        IContainerValue slanguageContainer = userInternationalContainer.GetValue(SLANGUAGE_VALUE);
                        if (null != slanguageContainer)
                        {
                            value = slanguageContainer.GetValueAsString();
                        }
                    }
                }
                catch(System.Exception ex)
                {
                    Tvsu.Util.Log.TvsuLogger.Instance.Logger.Log(Telrevex.Util.Log.Level.ERROR, "An exception is occured when getting International Language Value, the exception message is: " + ex.Message);
                }

                return value;
            }
        }


        /// <summary>
        /// Get the real LCID
        /// </summary>
        /// <returns></returns>
        private static string GetNativeLCID()
        {
            int iLCID = 0;
            // Together these flags ask for language IDs in hexadecimal for the machine settings;
            // the buffer length 1024 is in characters and matches the StringBuilder capacity.
            uint MUI_LANGUAGE_ID = 0x4;
            uint MUI_MACHINE_LANGUAGE_SETTINGS = 0x400;
            StringBuilder sb = new StringBuilder(1024);
            ulong pulNumLanguages = 0;
            ulong pcchLanguagesBuffer = 1024;
            string sLCID = string.Empty;

            // Version numbers below 6 use the older call; its result is cast to ushort to keep the
            // 16-bit LANGID.
            if (System.Environment.OSVersion.Version.Major < 6)
            {
                sLCID = ((ushort)HelloProcess.GetSystemDefaultUILanguage()).ToString();
                iLCID = int.Parse(sLCID);

                Tvsu.Util.Log.TvsuLogger.Instance.Logger.Log(Telrevex.Util.Log.Level.DEBUG, "Get Native Language ID successfully, the LCID is:" + sLCID);
            }
            else
            {
                try
                {
                    if (GetSystemPreferredUILanguages(MUI_LANGUAGE_ID | MUI_MACHINE_LANGUAGE_SETTINGS, ref pulNumLanguages, sb, ref pcchLanguagesBuffer))
                    {
                        sLCID = sb.ToString();
                        // The buffer is parsed as hexadecimal, so "0409" becomes 1033.
                        iLCID = System.Convert.ToInt32(sLCID, 16);

                        Tvsu.Util.Log.TvsuLogger.Instance.Logger.Log(Telrevex.Util.Log.Level.DEBUG, "Get Native Language ID successfully, the LCID is:" + sb.ToString());
                    }
                    else
                    {
                        Tvsu.Util.Log.TvsuLogger.Instance.Logger.Log(Telrevex.Util.Log.Level.WARN, "Get Native Language ID failed, the error code is:" + Marshal.GetLastWin32Error());
                    }
                }
                catch (System.Exception ex)
                {
                    Tvsu.Util.Log.TvsuLogger.Instance.Logger.Log(Telrevex.Util.Log.Level.ERROR, "An exception is occured when get native lanuage ID, the exception message is: " + ex.Message, ex);

                    iLCID = 0;
                }
            }
            // Values that NativeLanguage does not define come back as their number, for example
            // "1033"; any failure leaves iLCID at 0.
            return ((NativeLanguage)iLCID).ToString();
        }


        /// <summary>
        /// Native Value for get native language ID
        /// </summary>
        /// <value></value>
        private static string NativeValue
        {
            // Not cached: each read repeats the native calls.
            get { return HelloProcess.GetNativeLCID(); }
        }
        #endregion

        #region OVERRRIDEN METHODS

        /// <summary>
        /// Preprocesses this instance.
        /// </summary>
        public override void PreProcess()
        {
            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.ScanInitiated);
        }

        /// <summary>
        /// Finishes the process. Closes every instance started by this process
        /// </summary>
        public override void PostProcess()
        {
            //not needed, every instance is already closed
        }

        /// <summary>
        /// Executes the process.
        /// </summary>
        public override void Start()
        {
            ThrowIfCancelled();
            milestones++;

            // First we ensure that the properties are updated
            ThrowIfCancelled();
            
            bool propertiesLoaded = false;

            //System hang with TVSU during POST phase with MC version 4.0.1.5 and TVSU version 5.3.23.26
            if (!EnvironmentManager.BOOBEUpdate)
            {
                if (EnvironmentManager.CheckForPropertiesFile())
                {
                    // This point will be reached only if the file is found and the load was
                    // completed successfully.
                    propertiesLoaded = true;

                    // Milestones reach 13 here, but the assignment after this block sets them to 7
                    // whichever branch ran.
                    milestones = TOTAL_MILESTONES;
                    logger.Logger.Log(Level.INFO, "We will return the control since a properties file was found and loaded properly.");
                }
                else
                {
                    logger.Logger.Log(Level.INFO, "The test.properties file was not found, the normal Hello process will continue.");
                }

                ThrowIfCancelled();

                logger.Logger.Log(Level.INFO, "HelloProcess Started");

                milestones++;

                ThrowIfCancelled();

                milestones++;

                ThrowIfCancelled();
            }
            milestones = 7;

            try
            {
                // A WMI failure is only logged; the scan carries on.
                Tvsu.Util.Tools.EnsureWMIWorking();
            }
            catch (Exception ex)
            {
                logger.Logger.Log(Level.ERROR, ex.Message.ToString());
            }

            // return the control if a properties file was loaded
            if (propertiesLoaded)
            {
                // A loaded properties file already supplied the environment values, so eGather and
                // mapping are not consulted.
                return;
            }

            ThrowIfCancelled();

            // get data from eGather
            Tvsu.Egather.EgatherParser egp = null;

            try
            {
                milestones ++;
                egp = EgatherManager.EgatherMinimal;
                ThrowIfCancelled();
            }
            catch (Exception e)
            {
                logger.Logger.Log(Level.ERROR, e.Message.ToString());
                // Any eGather failure, including a cancellation raised inside the try, leaves as
                // an EgatherException.
                throw new EgatherException(e.Message);
            }

            // try to get data from minimal TELREVEX mapping interface
            string QOS = null;
            string QOSLang = null;
            string MTM = null;
            string nlsOS = null;
            string nlsOSLang = null;
            string nlsOSNLang = null; // value is Native LCID
            
            try
            {
                ThrowIfCancelled();

                MappingParser mapperp = null;
                OSeGatherer osg;

                try
                {
                    mapperp = new MappingParser(EnvironmentManager.MappingInterfacePath);
                    milestones ++;

                    // osg stays at its default when eGather returned no parser, and that default
                    // is what the OS lookup then uses.
                    osg = default(OSeGatherer);
                }
                catch (Exception e)
                {
                    logger.Logger.Log(Level.ERROR, e.Message.ToString());
                    throw new MappingInterfaceException("Error in the HelloProcess while using the MappingInteface", e);
                }

                try
                {
                    milestones ++;

                    // get data from minimal eGather parser
                    if (egp != null)
                    {
                        osg.OSTvtia = egp.OS;
                        MTM = egp.MTM;
                    }

                    logger.Logger.Log(Level.INFO, "MTM received from eGather: " + (MTM == null ? "NULL" : MTM));

                    // Missing, blank or "INVALID" model types all become an empty MTM; others are
                    // upper-cased and trimmed.
                    if (MTM == null ||
                        MTM.Trim() == string.Empty ||
                        MTM.ToUpper(CultureInfo.InvariantCulture).Trim() == INVALID_MTM_TEXT)
                    {
                        MTM = string.Empty;
                    }
                    else
                    {
                        MTM = MTM.ToUpper(CultureInfo.InvariantCulture).Trim();
                    }
                }
                catch (Exception e)
                {
                    logger.Logger.Log(Level.ERROR, e.Message.ToString());
                    throw new EgatherException("An error ocurred while accessing the eGather minimal parser properties", e);
                }

                // get data from minimal TELREVEX mapping interface parser
                try
                {
                    // Each mention re-reads the registry; a missing value or a failed lookup falls
                    // back to the "ENU" entry.
                    if (InternationalValue != null)
                    {
                        QOSLang = mapperp.Languages[InternationalValue].Quest;
                        nlsOSLang = mapperp.Languages[InternationalValue].LPS;
                    }
                    else
                    {
                        QOSLang = mapperp.Languages["ENU"].Quest;
                        nlsOSLang = mapperp.Languages["ENU"].LPS;
                    }
                }
                catch (Exception e)
                {
                    logger.Logger.Log(Level.ERROR, e.Message.ToString());
                    // If the "ENU" entry also fails, the exception reaches the outer catch and
                    // becomes a HelloProcessException.
                    QOSLang = mapperp.Languages["ENU"].Quest;
                    nlsOSLang = mapperp.Languages["ENU"].LPS;
                }

                try
                {
                    milestones ++;

                    QOS = mapperp.OSs[osg].OSQuest;
                    nlsOS = mapperp.OSs[osg].OSPCDPackSpec;
                    nlsOSNLang = NativeValue;
                }
                catch (Exception e)
                {
                    logger.Logger.Log(Level.ERROR, e.Message.ToString());
                    throw new MappingInterfaceException("Error getting MappingParser properties", e);
                }
            }
            catch (Exception e)
            {
                // Every failure in this block, including the cancellation check at its start, is
                // rethrown as HelloProcessException whose message starts with the OS tag text
                // followed directly by the inner message.
                logger.Logger.Log(Level.ERROR, e.Message.ToString());

                string realOS = string.Empty;
                if (egp != null)
                {
                    if (string.IsNullOrWhiteSpace(egp.OS))
                    {
                        realOS = "OS tag is empty";
                    }
                    else
                    {
                        realOS = string.Concat("OS tag is ", egp.OS);
                    }
                }
                throw new HelloProcessException(realOS + e.Message);
            }

            milestones = 11;
            ThrowIfCancelled();

            if (USBDevInfo.Instance.Refresh())
            {
                logger.Logger.Log(Level.INFO, "Data to be set in the Environment Manager to use with dock machine type: " + USBDevInfo.Instance.MachineType);
            }

            logger.Logger.Log(Level.INFO,
                "Data to be set in the Environment Manager to use with Quest: " + System.Environment.NewLine +
                "QOS (Quest OS): " + QOS + System.Environment.NewLine +
                "QOSLang (Quest language): " + QOSLang + System.Environment.NewLine +
                "MTM: " + MTM);

            try
            {
                milestones ++;
                em.QOS = QOS;
                em.QOSLang = QOSLang;
                em.MTM = MTM;
                em.NLSOS = nlsOS;
                em.NLSOSLang = nlsOSLang;
                em.NLSOSNLang = nlsOSNLang;
                em.DockMachineType = USBDevInfo.Instance.MachineType;
                ThrowIfCancelled();
            }
            catch (Exception e)
            {
                // A cancellation is passed through unchanged so callers can tell it apart from a
                // real failure.
                if (e is UserCancelException)
                {
                    throw e;
                }
                logger.Logger.Log(Level.ERROR, e.Message.ToString());
                throw new HelloProcessException("An error ocurred while setting the Quest values in the Environment Manager", e);
            }

            milestones = TOTAL_MILESTONES;
            ThrowIfCancelled();
        }

        /// <summary>
        /// Cancels this instance
        /// </summary>
        public override void Cancel()
        {
            // Only sets the flag; Start stops at its next ThrowIfCancelled call.
            cancel = true;
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Checks the process cancellation.
        /// </summary>
        private void ThrowIfCancelled()
        {
            if (cancel)
            {
                logger.Logger.Log(Level.DEBUG, "The user cancelled the Hello Process. " + milestones.ToString());
                throw new UserCancelException("User cancelled");
            }
        }
        #endregion
    }
}
