/*
 * Fetches a repository's database.xml and database.xsd into the add-in data folder, validates the
 * XML against the schema, and turns it into Descriptor objects; when there is no database it falls
 * back to scanning folders. GetDescriptors picks the transport from the share name: HTTPS shares
 * go through one static HttpsFileDownloader set up by SetHttpsFileDownloaderHelloSetting, and
 * other shares go through the UNC connector or a plain file copy. Both working files are deleted
 * in a finally block when each call ends. Progress lives in two static counters, updated by
 * DatabaseProcessor events or by the folder-search branch and read through Progress.
 * DatabaseCustomContext supplies an XPath context with a case-insensitive equals function.
 */
using System;
using Telrevex.Util.Log;
using System.IO;
using Telrevex.ConnectionSettings;
using System.Reflection;
using Telrevex.XmlPackageProcessor;
using Telrevex.Helpcenter.LocalRepositoryIndexProcessor;
using Telrevex.UNC_Authenticator;
using Telrevex.Helpcenter.Quest;
using Telrevex.FileDownloader;
using Telrevex.Helpcenter.LocalRepository;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Xml.Xsl;
using Telrevex.UNCObject;
using Telrevex.Util;
using System.Net.WebSockets;

namespace Telrevex.LocalRepositoryDatabase
{
    /// <summary>
    /// All state is static and shared by the whole process. Logger must be set first, because most
    /// methods log without a null check.
    /// </summary>
    public class LocalRepositoryDatabaseManager
    {
        /// <summary>
        /// Application database file
        /// </summary>
        private const string DATABASE_FILE = "database.xml";
        /// <summary>
        /// Application database schema file
        /// </summary>
        private const string SCHEMA_FILE = "database.xsd";
        /// <summary>
        /// add-in program data directory
        /// </summary>
        private static string appDataFolder = "";
        /// <summary>
        /// Reset to 0 at the start of each GetDescriptors call, so Progress reads 0 until events
        /// arrive.
        /// </summary>
        private static int totalDescriptors = 0;
        private static int currentDescriptor = 0;

        /// <summary>
        /// Use the http downloader specified
        /// </summary>
        private static Telrevex.FileDownloader.HttpsFileDownloader downloader = new Telrevex.FileDownloader.HttpsFileDownloader();

        private static ILogger logger = null;

        /// <summary>
        /// The data folder is read once; every later path is built from this value.
        /// </summary>
        static LocalRepositoryDatabaseManager()
        {
            appDataFolder = Utilities.AddinDataFolder;
        }

        /// <summary>
        /// Copies the current logger reference into the downloader, so Logger must be assigned
        /// before this call or the downloader keeps a null logger. Errors are logged, not thrown.
        /// </summary>
        public static void SetHttpsFileDownloaderHelloSetting(int blockSize, int retryLimit, int retryWaitTime, IConnectionSettings settings)
        {
            try
            {
                downloader.BlockSize = blockSize;
                downloader.RetryLimit = retryLimit;
                downloader.RetryWaitTime = retryWaitTime;
                downloader.ConnectionSettingsHandler = settings;
                downloader.Logger = logger;
                downloader.UserAgent = "TVSUWeb / 1";
            }
            catch (Exception ex)
            {
                logger.Log(Level.Severe, ex.Message);
            }
        }

        /// <summary>
        /// Replaces all attributes with Archive alone, which clears read-only, hidden and system
        /// flags so the file can be deleted or overwritten. Failures are only logged.
        /// </summary>
        private static void NormalizeFileAccess(String file)
        {
            try
            {
                if (!File.Exists(file))
                    return;
                FileInfo fi = new FileInfo(file);
                fi.Attributes = FileAttributes.Archive;
            }
            catch (Exception ex)
            {
                logger.Log(Level.Severe, "Unable to modify the file: " + file, ex);
            }
        }

        /// <summary>
        /// Attributes are cleared first because a read-only file can block deletion. A missing file
        /// is a no-op, and errors are logged rather than thrown.
        /// </summary>
        private static void DeleteFile(String file)
        {
            try
            {
                if (!File.Exists(file))
                    return;
                NormalizeFileAccess(file);
                DiskUtilities.DeleteFileLongPath(file);
            }
            catch (Exception ex)
            {
                logger.Log(Level.Severe, "Unable to delete the file: " + file, ex);
            }
        }

        /// <summary>
        /// In Lite mode, the command line will filter the softpacks
        /// So get resul from the whole list
        /// </summary>
        public static Descriptor[] GetDescriptors(string shareName, string mtm, string os, string oslang, string agent, bool forDockFirmware, bool isNeedCmdFilter = true)
        {
            // Forwards to the full overload with validation-only mode off.
            return GetDescriptors(shareName, mtm, os, oslang, agent, false, forDockFirmware, isNeedCmdFilter);
        }

        /// <summary>
        /// With the connector, a null connector gives false. A Current of another type makes the
        /// cast throw, and GetDescriptors wraps that in its general catch.
        /// </summary>
        private static bool IsFileExist(string filePath)
        {
            bool isExist = false;
            if (UNCAuthenticator.ConnectFromConnector)
            {
                var connector = UNCAuthenticator.UNCConnector;
                if (connector != null)
                {
                    connector.DoEvent(UNCAction.IsFileExist, filePath);
                    isExist = ((GeneralStatus)connector.Current).IsSuccess;
                }
            }
            else
            {
                isExist = File.Exists(filePath);
            }

            logger.Log(Level.Info, "file: " + filePath + " exist: " + isExist.ToString() + "\n\rconnectFromConnector = " + UNCAuthenticator.ConnectFromConnector.ToString());
            return isExist;
        }
        /// <summary>
        /// Path.Combine returns fileName unchanged when it is rooted, so a full path from
        /// GetDescriptors is used as given; a relative name lands beside the executing assembly.
        /// The connector's result is not checked here, so a failed fetch shows up only as a missing
        /// file in GetDescriptors. The copy branch overwrites an existing target.
        /// </summary>
        private static void DownloadDataBaseFile(string serverPath, string fileName)
        {
            if (UNCAuthenticator.ConnectFromConnector)
            {
                FileToDownloadBean bean = new FileToDownloadBean();
                bean.ServerPath = serverPath;
                string dllpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                bean.LocalPath = Path.Combine(dllpath, fileName);
                var connector = UNCAuthenticator.UNCConnector;
                if (connector != null)
                {
                    bool finished = false;
                    connector.DoEventDownloadBean(bean, ref finished, null);
                    var downLoadStatus = (Telrevex.UNCObject.DownloadStatus)connector.Current;
                }
            }
            else
            {
                File.Copy(serverPath, fileName, true);
            }

            logger.Log(Level.Info, "download file:" + serverPath + "\n\rconnectFromConnector = " + UNCAuthenticator.ConnectFromConnector.ToString());
        }

        /// <summary>
        /// Removes any old local file, then uses the shared downloader's single-file path. A Failed
        /// status becomes a DownloadException, which GetDescriptors passes on unwrapped.
        /// </summary>
        private static void DownloadHttpsDataBaseFile(string serverPath, string fileName)
        {
            FileToDownloadBean bean = new FileToDownloadBean();
            try
            {
                bean.ServerPath = serverPath;
                bean.LocalPath = fileName;

                if (File.Exists(bean.LocalPath))
                {
                    File.Delete(bean.LocalPath);
                }

                logger.Log(Level.Info, "We will start downloading database.xml");
                downloader.GeneralDownload(bean, null);
                if (bean.Status == Telrevex.FileDownloader.DownloadStatus.Failed)
                {
                    throw new DownloadException("failed to download file:" + serverPath);
                }
                logger.Log(Level.Info, "download file:" + serverPath + " " + bean.Status);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// In Lite mode, the command line will filter the softpacks
        /// So get resul from the whole list
        /// </summary>
        public static Descriptor[] GetDescriptors(string shareName, string mtm, string os, string oslang, string agent, bool bValidateLocalRepository, bool forDockFirmware, bool isNeedCmdFilter)
        {
            // HTTPS shares are always fetched. Other shares are fetched only when database.xml
            // exists there, and the schema follows without its own existence check. Both files
            // must exist locally before validation; otherwise the folder scan, or an empty result
            // for docks, is used.
            if (bValidateLocalRepository)
                logger.Log(Level.Info, "Validating the local repository structure in " + shareName);
            else
                logger.Log(Level.Info, "Received data -> ShareName: " + shareName + ", OS: " + os + ", OSLang: " + oslang + ", Agent: " + agent);
            // Returned as is in validation-only mode or when nothing matches.
            Descriptor[] descriptors = new Descriptor[0];
            try
            {
                totalDescriptors = 0;
                currentDescriptor = 0;

                string dbPath = Path.Combine(appDataFolder, DATABASE_FILE);
                string schemaPath = Path.Combine(appDataFolder, SCHEMA_FILE);
                // http and https
                if (shareName.ToUpper().StartsWith("HTTPS"))
                {
                    // A trailing '/' is dropped before a backslash and the file name are appended.
                    string shareTrimedName = shareName.TrimEnd('/');
                    logger.Log(Level.Info, "The database.xml file was found in " + shareName);
                    logger.Log(Level.Info, "Processing the data base xml file");
                    DeleteFile(dbPath);
                    DownloadHttpsDataBaseFile(shareTrimedName + @"\" + DATABASE_FILE, dbPath);
                    NormalizeFileAccess(dbPath);
                    logger.Log(Level.Info, "Processing the data base schema file");
                    DeleteFile(schemaPath);
                    DownloadHttpsDataBaseFile(shareTrimedName + @"\" + SCHEMA_FILE, schemaPath);
                    NormalizeFileAccess(schemaPath);
                }
                else if (IsFileExist(Path.Combine(shareName, DATABASE_FILE)))
                {
                    logger.Log(Level.Info, "The database.xml file was found in " + shareName);
                    logger.Log(Level.Info, "Processing the data base xml file");
                    DeleteFile(dbPath);
                    // Same sequence as the HTTPS branch: clear any old copy, fetch it, then reset
                    // its attributes.
                    DownloadDataBaseFile(Path.Combine(shareName, DATABASE_FILE), dbPath);
                    NormalizeFileAccess(dbPath);
                    logger.Log(Level.Info, "Processing the data base schema file");
                    DeleteFile(schemaPath);
                    DownloadDataBaseFile(Path.Combine(shareName, SCHEMA_FILE), schemaPath);
                    NormalizeFileAccess(schemaPath);
                }
                if (File.Exists(dbPath) && File.Exists(schemaPath))
                {
                    // A file that fails the schema check stops processing; no descriptors are read
                    // from it.
                    if (!XmlEngine.Validate(LoadFile(dbPath), schemaPath))
                    {
                        logger.Log(Level.Severe, "The database.xml file is not valid against the database.xsd schema");
                        throw new LocalRepositoryDatabaseException("Invalid XML file");
                    }
                    // Validation-only mode ends after the schema check and returns the empty
                    // array.
                    if (!bValidateLocalRepository)
                    {
                        // Removing the handler before adding it keeps a single subscription;
                        // without the removal, each earlier call would add another _Progress run
                        // per event.
                        DatabaseProcessor.DataEvent -= _Progress;
                        DatabaseProcessor.DataEvent += _Progress;
                        DatabaseProcessor.Logger = logger;
                        descriptors = DatabaseProcessor.getDescriptors(dbPath, mtm, os, oslang, agent, isNeedCmdFilter);
                    }

                }
                else
                {
                    // Dock firmware gets no folder-scan fallback, only an empty result.
                    if (forDockFirmware)
                    {
                        logger.Log(Level.Info, "No database.xml file found. No applicable packages is available for dock in this case.");
                        descriptors = new Descriptor[0];
                    }
                    else
                    {
                        logger.Log(Level.Info, "No database.xml file found. The application will start searching folders for updates.");
                        // The counters become 2 of 2 before the scan runs, so Progress already
                        // reads 100 while GetPackagesFromFolder is working.
                        totalDescriptors = 2;
                        currentDescriptor = 1;
                        RepositoryFolderSearch.Logger = logger;
                        currentDescriptor = 2;
                        descriptors = RepositoryFolderSearch.GetPackagesFromFolder(shareName);
                    }
                }
            }
            catch (DirectoryNotFoundException exc)
            {
                throw exc;
            }
            catch (DownloadException exd)
            {
                throw exd;
            }
            catch (System.Net.WebException exw)
            {
                throw exw;
            }
            catch (Exception ex)
            {
                // Only DirectoryNotFoundException, DownloadException and WebException reach the
                // caller unchanged; any other failure, including the schema error above, is
                // wrapped here.
                throw new LocalRepositoryDatabaseException("The database file wasn't found, or is not valid", ex);
            }
            finally
            {
                // Runs on every exit, so the working copies never outlive the call;
                // DatabaseProcessor has finished reading dbPath by then.
                if (File.Exists(Path.Combine(appDataFolder, DATABASE_FILE)))
                {
                    DiskUtilities.DeleteFileLongPath(Path.Combine(appDataFolder, DATABASE_FILE));
                }
                if (File.Exists(Path.Combine(appDataFolder, SCHEMA_FILE)))
                {
                    DiskUtilities.DeleteFileLongPath(Path.Combine(appDataFolder, SCHEMA_FILE));
                }
            }
            return descriptors;
        }

        /// <summary>
        /// This methon is used to load the database file.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private static string LoadFile(string file)
        {
            String sDatabase = null;
            // Opening the file is outside the try, so a missing file throws to the caller. A read
            // error is swallowed, and null is returned. The true flag lets a byte-order mark set
            // the encoding.
            TextReader textReader = new StreamReader(file, true);
            try
            {
                sDatabase = textReader.ReadToEnd();
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            textReader.Close();
            return sDatabase;
        }

        /// <summary>
        /// set/get log
        /// </summary>
        public static ILogger Logger
        {
            get
            {
                return logger;
            }
            set
            {
                logger = value;
            }
        }

        /// <summary>
        /// Truncates the ratio, so 3 of 8 gives 37.5, which becomes 37. Equal counters give exactly
        /// 100, and a zero current gives 0 before any division.
        /// </summary>
        public static int Progress()
        {
            if (currentDescriptor == 0)
                return 0;
            if (totalDescriptors == currentDescriptor)
                return 100;
            return (int)((((double)currentDescriptor) / ((double)totalDescriptors)) * 100);
        }

        /// <summary>
        /// Handler for DatabaseProcessor.DataEvent. It stores the event's counts for Progress and
        /// echoes the percentage to the console.
        /// </summary>
        private static void _Progress(int total, int current)
        {
            Console.WriteLine("*******************************************************");
            totalDescriptors = total;
            currentDescriptor = current;
            Console.WriteLine("Progress: " + Progress().ToString() + " %");
        }        
    }

    /// <summary>
    /// Treats all whitespace as significant, resolves no variables, and exposes a single custom
    /// function.
    /// </summary>
    class DatabaseCustomContext : XsltContext
    {
        public DatabaseCustomContext() { }
        public DatabaseCustomContext(System.Xml.NameTable table) : base(table) { }
        public override bool Whitespace
        {
            get { return true; }
        }

        public override int CompareDocument(string baseUri, string nextbaseUri)
        {
            return 0;
        }

        public override bool PreserveWhitespace(XPathNavigator node)
        {
            return true;
        }
        /// <summary>
        /// The function resolves when any prefix registered in this context maps to the function
        /// namespace and the name is "equals". The prefix passed in is not compared, so any prefix
        /// works once one mapping exists. Every other name resolves to null.
        /// </summary>
        public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] ArgTypes)
        {
            IXsltContextFunction function = null;
            bool usesfunctions = false;
            foreach (string s in this)
            {
                if (LookupNamespace(s) == EqualsFunction.Namespace)
                {
                    usesfunctions = true;
                    break;
                }
            }
            if (usesfunctions)
            {
                switch (name)
                {
                    case EqualsFunction.FunctionName:
                        function = new EqualsFunction();
                        break;
                }
            }
            return function;
        }

        public override IXsltContextVariable ResolveVariable(string prefix, string name)
        {
            return null;
        }

        /// <summary>
        /// Compares two values without regard to case by upper-casing both with the invariant
        /// culture.
        /// </summary>
        private class EqualsFunction : IXsltContextFunction
        {
            public const string Namespace = "http://telrevex.local/";
            public const string FunctionName = "equals";

            public XPathResultType[] ArgTypes
            {
                get { return m_argTypes; }
            }

            /// <summary>
            /// A string is used as is. A node-set yields the string value of its first node, and an
            /// empty node-set throws. Numbers, booleans and other types throw.
            /// </summary>
            private string GetStringFromInvokeArgument(Object arg)
            {
                string childValue;

                if (arg is string)
                {
                    childValue = (string)arg;
                }
                else if (arg is XPathNodeIterator)
                {
                    XPathNodeIterator iter = (XPathNodeIterator)arg;
                    if (iter.MoveNext())
                    {
                        XPathNavigator nav = iter.Current;
                        if (nav != null)
                        {
                            childValue = nav.ToString();
                        }
                        else
                        {
                            throw new ArgumentException("navigator is null.");
                        }
                    }
                    else
                    {
                        throw new ArgumentException("One of argument doesn't expand as string.");
                    }
                }
                else
                {
                    throw new ArgumentException("Equals() only support string or node path");
                }

                if (childValue == null)
                {
                    throw new ArgumentException("Get string value from invoke argument is null.");
                }

                return childValue;
            }

            public Object Invoke(XsltContext xsltContext, Object[] args, XPathNavigator docContext)
            {
                // Exactly two arguments are required, matching Minargs and Maxargs.
                if (args.Length != 2)
                {
                    throw new ArgumentException("Equals() only takes two arguments");
                }

                // "Win10" and "WIN10" both become "WIN10", so they compare equal.
                string string1 = GetStringFromInvokeArgument(args[0]).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                string string2 = GetStringFromInvokeArgument(args[1]).ToUpper(System.Globalization.CultureInfo.InvariantCulture);

                return string1 == string2;
            }

            public int Maxargs
            {
                get { return 2; }
            }

            public int Minargs
            {
                get { return 2; }
            }

            public XPathResultType ReturnType
            {
                get { return XPathResultType.Boolean; }
            }

            /// <summary>
            /// Any lets the engine pass raw strings or node iterators, which
            /// GetStringFromInvokeArgument then sorts out.
            /// </summary>
            private XPathResultType[] m_argTypes = new XPathResultType[] { XPathResultType.Any, XPathResultType.Any };
        }
    }

}
