using System;
using System.Globalization;
using System.IO;
using Telrevex.Mapping;
using Telrevex.Util.Log;

namespace Telrevex.Nls
{
    /// <summary>
    /// Chooses the active language pack by trying the override, the OS language, the default and
    /// then English. The first candidate whose folder holds strings/TranslatedResources.rpo wins.
    /// </summary>
    public class LanguageLoader
    {
        #region Constants
        /// <summary>
        /// Relative to each language folder. For example, nlsLanguagesDir "nls" and language "EN"
        /// give nls\EN\strings\TranslatedResources.rpo.
        /// </summary>
        private static readonly string RpoFilePath = Path.Combine("strings", "TranslatedResources.rpo");
        private const string EN = "EN";
        #endregion

        #region Members
        private MappingParser parser;

        /// <summary>
        /// Stays null when an empty override is passed in.
        /// </summary>
        private String ovrLang;

        private String osLang;
        private String defLang;
        private String activeLanguage;
        private String nlsLanguagesDir;
        private String mappingInterfacePath;

        /// <summary>
        /// Using the NullLogger as default for avoiding the NullReferenceExceptions
        /// </summary>
        private ILogger logger = new NullLogger();

        private LanguageType langLoadedType = LanguageType.Error;

        #region When the class is updated the following variables must be changed
        /// <summary>
        /// Every toNLsLanguage call overwrites this. It therefore reflects the last language
        /// converted, including conversions made by the DefaultLanguage and OSLanguage getters.
        /// </summary>
        private string lps = "";
        #endregion

        #endregion

        #region Constructor
        public LanguageLoader(String nlsLanguagesDir, String mappingInterfacePath, String defLang)
        {
            Load(nlsLanguagesDir, mappingInterfacePath, defLang, "");
        }

        public LanguageLoader(String nlsLanguagesDir, String mappingInterfacePath, String defLang, String ovrLang)
        {
            Load(nlsLanguagesDir, mappingInterfacePath, defLang, ovrLang);
        }

        /// <summary>
        /// Loads the language loader
        /// </summary>
        /// <param name="nlsLanguagesDir">Path to nlsLanguages folder</param>
        /// <param name="mappingInterfacePath">Path to the file mappings_interface.xml</param>
        /// <param name="defLang">Default language</param>
        /// <param name="ovrLang">Override language</param>
        private void Load(String nlsLanguagesDir, String mappingInterfacePath, String defLang, String ovrLang)
        {
            // Checking if some arguments are null
            if (nlsLanguagesDir == null)
            {
                // Null arguments raise NullReferenceException, not ArgumentNullException. An empty
                // override means "no override", while a null override is rejected.
                throw new NullReferenceException("The resources directory path can not be null");
            }
            if (mappingInterfacePath == null)
            {
                throw new NullReferenceException("The mapping interface path can not be null");
            }
            if (defLang == null)
            {
                throw new NullReferenceException("The default language is null");
            }
            if (ovrLang == null)
            {
                throw new NullReferenceException("Language override can not be null");
            }

            // Assigning the variables
            this.nlsLanguagesDir = nlsLanguagesDir;
            this.mappingInterfacePath = mappingInterfacePath;

            // Checking if the language is ""
            if (ovrLang != "")
            {
                this.ovrLang = ovrLang;
            }

            this.defLang = defLang;

            // Loading the parser
            parser = new MappingParser(mappingInterfacePath);

            // Has to run after the parser is built, because toNLsLanguage reads parser.Languages.
            // It runs inside the constructor, so Logger is still the NullLogger and load warnings
            // are dropped. A missing pack throws LanguageNotFoundException out of the constructor.
            loadActiveLanguage();
        }
        #endregion

        #region Properties
        public String LanguageOverride
        {
            get { return ovrLang; }
        }

        public String DefaultLanguage
        {
            // Reading this property also rewrites LanguageForReadmeAndLicense.
            get { return toNLsLanguage(defLang); }
        }

        public String ActiveLanguage
        {
            get { return activeLanguage; }
        }

        public String OSLanguage
        {
            get
            {
                if (osLang == null)
                {
                    // The Windows three-letter name (for example "ENU" for en-US) is mapped
                    // through the TLA table and cached on first read.
                    osLang = toNLsLanguage(CultureInfo.CurrentUICulture.ThreeLetterWindowsLanguageName);
                }

                return osLang;
            }
        }

        /// <summary>
        /// Returns the language type
        /// It can be OVERRIDE,OS (operating system language), DEFAULT (language of the computer where the help center package was built), ENGLISH (English was the last resource to load)
        /// </summary>
        public LanguageType LanguageLoadedType
        {
            get { return langLoadedType; }
        }

        #region When the class is updated the following variables must be changed
        /// <summary>
        /// This variable is needed for selecting the EULA file of the help center and any other file in the root folder like READMEs.
        /// </summary>
        public string LanguageForReadmeAndLicense
        {
            get { return lps; }
        }
        #endregion

        /// <summary>
        /// Sets and gets the log implementation
        /// </summary>
        public ILogger Logger
        {
            get { return logger; }
            set
            {
                // Checking the log implementation is not null
                if (value == null)
                {
                    throw new NullReferenceException("The logger can not be null");
                }

                logger = value;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Loads in activeLanguage the active language
        /// </summary>
        private void loadActiveLanguage()
        {
            bool loaded = false;

            #region Languages
            try
            {
                if (ovrLang != null && ovrLang.Length > 0 && canLoadOvrLanguage())
                {
                    activeLanguage = ovrLang;
                    // The return value is discarded; the call is made only so that lps is set.
                    // activeLanguage keeps the raw override string rather than its mapped NLS
                    // name.
                    toNLsLanguage(ovrLang);
                    langLoadedType = LanguageType.Override;
                    loaded = true;
                }
            }
            catch (Exception e)
            {
                loaded = false;
                logger.Log(Level.Warning, "LanguageOverride could not be loaded", e);
            }

            try
            {
                if (!loaded && OSLanguage != null && OSLanguage.Length > 0 && canLoadOsLanguage())
                {
                    // Uses the mapped NLS name cached by OSLanguage. The first read of that
                    // property has already set lps.
                    activeLanguage = osLang;
                    langLoadedType = LanguageType.OS;
                    loaded = true;
                }
            }
            catch (Exception e)
            {
                loaded = false;
                logger.Log(Level.Warning, "OSLanguage could not be loaded", e);
            }

            try
            {
                // defLang cannot be null here because Load rejects null.
                if (!loaded && defLang.Length > 0 && canLoadDefaultLanguage())
                {
                    activeLanguage = defLang;
                    toNLsLanguage(defLang);
                    langLoadedType = LanguageType.Default;
                    loaded = true;
                }
            }
            catch (Exception e)
            {
                loaded = false;
                logger.Log(Level.Warning, "DefaultLanguage could not be loaded", e);
            }

            try
            {
                if (!loaded && canLoadEnglish())
                {
                    activeLanguage = EN;
                    toNLsLanguage(EN);
                    langLoadedType = LanguageType.English;
                    loaded = true;
                }
            }
            catch (Exception e)
            {
                loaded = false;
                logger.Log(Level.Warning, "English could not be loaded", e);
            }
            #endregion


            if (!loaded)
            {
                activeLanguage = null;
                langLoadedType = LanguageType.Error;
            }

            // Reached with a null activeLanguage only when all four candidates failed.
            if (activeLanguage == null)
            {
                throw new LanguageNotFoundException("No language pack can be found");
            }
        }

        /// <summary>
        /// Returns true if the OverrideLanguage Language pack can be loaded, or false if it is not possible
        /// </summary>
        /// <returns></returns>
        private Boolean canLoadOvrLanguage()
        {
            // Checks the folder named by the raw override, not by its mapped NLS name.
            return existsNlsLanguageDir(ovrLang);
        }

        /// <summary>
        /// Returns true if the OS Language pack can be loaded, or false if it is not possible
        /// </summary>
        /// <returns></returns>
        private Boolean canLoadOsLanguage()
        {
            return OSLanguage != null && existsNlsLanguageDir(OSLanguage);
        }

        /// <summary>
        /// Returns true if the DefaultLanguage pack can be loaded, or false if it is not possible
        /// </summary>
        /// <returns></returns>
        private Boolean canLoadDefaultLanguage()
        {
            return existsNlsLanguageDir(defLang);
        }


        /// <summary>
        /// Returns true if the EN pack can be loaded
        /// </summary>
        /// <returns></returns>
        private Boolean canLoadEnglish()
        {
            return existsNlsLanguageDir(EN);
        }

        /// <summary>
        /// Returns the NLS language for the prefix TLA (Three Letter Abbreviation)
        /// </summary>
        /// <param name="notNlsLang">TLA (Three Letter Abbreviation) language</param>
        /// <returns>NLS language</returns>
        private string toNLsLanguage(String notNlsLang)
        {
            // Uppercases with the current culture and then looks up the TLA. An unknown TLA makes
            // the Languages indexer throw, so the uppercased input is used for both NLS and lps
            // (for example "fra" with no entry gives "FRA"). A null input returns null and leaves
            // lps unchanged.
            string nlsLang = null;
            if (notNlsLang != null)
            {
                notNlsLang = notNlsLang.ToUpper();

                try
                {
                    nlsLang = parser.Languages[notNlsLang].NLS;

                    #region When the class is updated the following variables must be changed
                    lps = parser.Languages[notNlsLang].LPS;
                    #endregion
                }
                catch (Exception)
                {
                    nlsLang = notNlsLang;

                    #region When the class is updated the following variables must be changed
                    lps = notNlsLang;
                    #endregion
                }
            }

            return nlsLang;
        }

        /// <summary>
        /// Returns true if the NLS language directory exists
        /// </summary>
        /// <param name="nlsLang">NLS language</param>
        /// <returns>Returns true if exist the directory nlsLanguages/nlsLang</returns>
        private Boolean existsNlsLanguageDir(String nlsLang)
        {
            bool b = false;

            var nlsLanguageDir = Path.Combine(nlsLanguagesDir, nlsLang);

            try
            {
                // Any exception from the file checks counts as "not available" rather than
                // propagating.
                if (Directory.Exists(nlsLanguageDir))
                {
                    // Checking if the resource file exists
                    b = File.Exists(Path.Combine(nlsLanguageDir, RpoFilePath));
                }
            }
            catch (Exception)
            {
                b = false;
            }

            return b;
        }
        #endregion
    }
}
