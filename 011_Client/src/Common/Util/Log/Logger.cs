/*
 * Provides one process-wide logger, configured from registry values and app settings. The
 * constructor reads EnableLogs from the registry; unless it reads as true, Logger is a do-nothing
 * logger and no logs folder is created. When logging is enabled, it opens a timestamped log file
 * in the logs folder under the add-in data folder, writes the build number taken from the assembly
 * path as a header, and applies the configured level. It then deletes files older than three days
 * unless KeepLogs is true. The Info through Severe methods forward to the file logger only when
 * logging is enabled.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Telrevex.Util.Log;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Tvsu.Util.Log
{
    public class TvsuLogger : ITvsuLogger
    {
        private ILogger logger = null;
        private string logDir = null;

        private static string logName;

        private static string logLevel;

        private static TvsuLogger instance = null;

        private static readonly string LOGS_FOLDER = "logs" + Path.DirectorySeparatorChar;
        private const string DEF_LOG_NAME = "tvsu.log";
        private const string DEF_LOG_LEVEL = "Info";
        private const string VALUE_LOG_FILENAME = "LogFileName";
        private const string VALUE_LOG_LEVEL = "LogLevel";
        private const string LOG_REGISTRY_PATH = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Logs";
        private const string LOG_REGISTRY_ENTRY = "EnableLogs";
        private const string LOG_REGISTRY_ENTRY_KEEP_LOGS = "KeepLogs";
        /// <summary>
        /// Stays false unless EnableLogs holds text that Convert.ToBoolean reads as true; it
        /// decides which logger is built and gates every level method below.
        /// </summary>
        private bool LOG_ENABLED;

        private Tvsu.Environment.SUAppSettings _suAppSettings;

        /// <summary>
        /// Creates the instance on first access, so all of the constructor's registry, folder and
        /// cleanup work happens at that point.
        /// </summary>
        public static TvsuLogger Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new TvsuLogger();
                }
                return instance;
            }
        }

        /// <summary>
        /// Falls back to tvsu.log when no name is set; the constructor sets logName to the
        /// timestamped name from GetCurrentLogName.
        /// </summary>
        public static string LogName
        {
            get
            {
                if (logName == null || logName == "")
                {
                    return DEF_LOG_NAME;
                }
                else
                {
                    return logName;
                }
            }

            set
            {
                logName = value;
            }
        }

        /// <summary>
        /// Returns the stored level as a Level member name, matched without regard to case, so
        /// "warning" gives "Warning"; text that does not parse gives Info. A null or empty value is
        /// replaced in the stored field as well as in the result.
        /// </summary>
        public static string LogLevel
        {
            get
            {
                if (logLevel == null || logLevel == "")
                {
                    logLevel = DEF_LOG_LEVEL;
                }
                try
                {
                    return Enum.Parse(typeof(Level), logLevel, true).ToString();
                }
                catch (Exception)
                {
                    return Enum.Parse(typeof(Level), DEF_LOG_LEVEL).ToString();
                }
            }
            set
            {
                logLevel = value;
            }
        }

        public ILogger Logger
        {
            get
            {
                return logger;
            }
        }

        /// <summary>
        /// Age in days after which RemoveLogFiles deletes a log file.
        /// </summary>
        private readonly int logLifeDays = 3;
        private readonly string TVSU_BUILD = "Evritra System Update Addin build: ";

        private TvsuLogger()
        {
            Telrevex.Util.Utilities.CreateSystemAddinDataFolder();

            string sysUpAddInDataDir = Telrevex.Util.Utilities.AddinDataFolder;

            _suAppSettings = new Tvsu.Environment.SUAppSettings();

            RegistryHelper rHelp = new RegistryHelper();
            // When the value is missing, "False" is written back to the registry and LOG_ENABLED
            // keeps its default of false.
            string tvsuLogEnable = rHelp.QueryValue(LOG_REGISTRY_PATH, LOG_REGISTRY_ENTRY, !System.Environment.Is64BitOperatingSystem);
            if (string.IsNullOrEmpty(tvsuLogEnable))
            {
                rHelp.WriteValue(LOG_REGISTRY_PATH, LOG_REGISTRY_ENTRY, "False", !System.Environment.Is64BitOperatingSystem);
            }
            else
            {
                LOG_ENABLED = Convert.ToBoolean(tvsuLogEnable);
            }

            logDir = Path.Combine(sysUpAddInDataDir, LOGS_FOLDER);
            // The logs folder is created only when logging is enabled; with logging off, the
            // constructor returns before reaching RemoveLogFiles, which reads that folder.
            if (!Directory.Exists(logDir) && LOG_ENABLED)
            {
                Directory.CreateDirectory(logDir);
            }

            // Stored in the static field so that LogName reports the same timestamped name used
            // for the file below.
            logName = GetCurrentLogName();

            logLevel = _suAppSettings.GetAppSetting(VALUE_LOG_LEVEL);

            // if values don't exist, use default
            if (String.IsNullOrEmpty(logLevel))
            {
                logLevel = DEF_LOG_LEVEL;
            }

            if (!LOG_ENABLED)
            {
                logger = new NullLogger();
                return;
            }

            // LOGS_FOLDER ends with a directory separator, so plain concatenation puts the file
            // inside the logs folder.
            logger = new TelrevexLogger(logDir + LogName);
            
            var currentPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // Takes the first run of four dot-separated numbers in the assembly's folder path as
            // the build; Regex.Match gives an empty Value when there is no match.
            string tvsUBuild = Regex.Match(currentPath, @"\d+\.\d+\.\d+\.\d+").Value;
            if(tvsUBuild == null)
            {
                tvsUBuild = string.Empty;
            }
            //log build number
            try
            {
                // LogLevel has already mapped unparsable text to Info, so Enum.Parse here receives
                // a valid member name.
                logger.LogHead(TVSU_BUILD +" "+tvsUBuild);
                ((TelrevexLogger)logger).CurrentLevel = (Level)Enum.Parse(typeof(Level), LogLevel);
                
            }
            catch (System.InvalidCastException)
            {
                ((TelrevexLogger)logger).CurrentLevel = Level.Info;
            }

            // Old logs are kept only when KeepLogs parses as true; a missing or unparsable value
            // leaves bKeepLogs false and triggers cleanup.
            string KeepLogs = rHelp.QueryValue(LOG_REGISTRY_PATH, LOG_REGISTRY_ENTRY_KEEP_LOGS, !System.Environment.Is64BitOperatingSystem);
            bool bKeepLogs;
            bool.TryParse(KeepLogs, out bKeepLogs);
            if (string.IsNullOrEmpty(KeepLogs) || !bKeepLogs)
            {
                RemoveLogFiles();
            }
            
        }

        /// <summary>
        /// True when the file was created at or before now minus logLifeDays; with 3 days and now
        /// at noon on day 10, a file created at 11:00 on day 7 is expired and one created at 13:00
        /// on day 7 is not.
        /// </summary>
        private bool isExpired(DateTime creationTime)
        {
            DateTime now = DateTime.Now;
            DateTime logTobeExpired = now.AddDays(logLifeDays * -1);
            return creationTime.CompareTo(logTobeExpired) <= 0 ? true : false;
        }

        /// <summary>
        /// A failure is logged at Fine and not rethrown, so one file that cannot be deleted does
        /// not stop RemoveLogFiles from checking the rest.
        /// </summary>
        private void removeFile(string logFile)
        {
            try
            {
                File.Delete(logFile);
            }
            catch (Exception e)
            {
                logger.Log(Level.Fine, logFile + " could not be removed", e);
            }
        }

        /// <summary>
        /// Inserts an underscore and a yyMMddHHmmss timestamp before the first dot, so tvsu.log
        /// becomes tvsu_&lt;timestamp&gt;.log and a.b.log becomes a_&lt;timestamp&gt;.b.log. A name
        /// without a dot, or starting with one, gets _&lt;timestamp&gt;.log appended.
        /// </summary>
        private string GetCurrentLogName()
        {
            string fileName = _suAppSettings.GetAppSetting(VALUE_LOG_FILENAME);

            // if values don't exist, use default
            if (String.IsNullOrEmpty(fileName))
            {
                fileName = DEF_LOG_NAME;
            }

            // add timestamp suffix
            int suffixSplit = fileName.IndexOf(".");
            string timestamp = DateTime.Now.ToString("yyMMddHHmmss");

            if (suffixSplit > 0)
            {
                fileName = fileName.Substring(0, suffixSplit) + "_" + timestamp + fileName.Substring(suffixSplit, fileName.Length - suffixSplit);
            }
            else
            {
                fileName = (fileName + "_" + timestamp + ".log");
            }

            return fileName;
        }

        /// <summary>
        /// Checks every file in the logs folder by creation time, whatever its name, including the
        /// file just opened, which is new and so is kept.
        /// </summary>
        private void RemoveLogFiles()
        {
            DirectoryInfo logDirectory = new DirectoryInfo(logDir);
            FileInfo[] logFiles = logDirectory.GetFiles();

            foreach (FileInfo newFile in logFiles)
            {
                if (isExpired(newFile.CreationTime))
                {
                    removeFile(newFile.FullName);
                }
            }
        }

        /// <summary>
        /// Disposes the file logger; does nothing when logging is off and the do-nothing logger is
        /// in use.
        /// </summary>
        public void Close()
        {
            (Logger as TelrevexLogger)?.Dispose();
        }

        /// <summary>
        /// Each level method below does nothing while logging is off; when logging is on, Logger is
        /// the file logger built in the constructor, so the cast holds.
        /// </summary>
        public void Info(string message)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Info, message, 1);
            }
        }


        public void Info(string message, Exception inner)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Info, message, inner, 1);
            }
        }

        public void Fine(string message)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Fine, message, 1);
            }
        }

        public void Fine(string message, Exception inner)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Fine, message, inner, 1);
            }
        }

        public void Finer(string message)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Finer, message, 1);
            }
        }

        public void Finer(string message, Exception inner)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Finer, message, inner, 1);
            }
        }

        public void Finest(string message)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Finest, message, 1);
            }
        }

        public void Finest(string message, Exception inner)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Finest, message, inner, 1);
            }
        }

        public void Warning(string message)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Warning, message, 1);
            }
        }

        public void Warning(string message, Exception inner)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Warning, message, inner, 1);
            }
        }

        public void Severe(string message)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Severe, message, 1);
            }
        }

        public void Severe(string message, Exception inner)
        {
            if (LOG_ENABLED)
            {
                ((TelrevexLogger)Logger).Log(Level.Severe, message, inner, 1);
            }
        }
    }
}
