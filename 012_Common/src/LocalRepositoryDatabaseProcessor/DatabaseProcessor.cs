/*
 * Reads a package database XML file and returns a Descriptor for each Package element that matches
 * the given mtm and os, and for older files also oslang. getDescriptors loads the file and reads
 * the root's version and cloud attributes. It then chooses between Active and Test packages from
 * registry policy and runs one XPath query through a custom context. Each match goes to
 * GetDescriptor while DataEvent reports progress, and the static Logger must be set first because
 * getDescriptors logs unconditionally.
 */
namespace Telrevex.LocalRepositoryDatabase
{
    using Telrevex.Helpcenter.Quest;
    using System;
    using System.Collections;
    using System.IO;
    using System.Xml;
    using System.Xml.XPath;

    using Util.Log;
    using Util;

    /// <summary>
    /// This class processes the packages database.
    /// </summary>
    public class DatabaseProcessor
    {        
        /// <summary>
        /// Registry path under HKLM where the LocalRepository and ContentMode policy values are
        /// read.
        /// </summary>
        public const string strCommercialADPolicyRegistryKey = @"Software\Policies\Evritra\Commercial Vantage";
        //Logger 
        private static ILogger logger;

        //constants used in the methods
        private const string DATABASE = "Database";
        private const string PACKAGE = "Package";
        private const string SYSTEM_COMPATIBILITY = "SystemCompatibility";
        /// <summary>
        /// This constant and the ones around it, apart from System, name the Package child elements
        /// that GetDescriptor switches on.
        /// </summary>
        private const string VERSION = "Version";
        private const string RELEASE_DATE = "ReleaseDate";
        private const string SIZE = "Size";
        private const string URL = "URL";
        private const string LOCAL_PATH = "LocalPath";
        private const string TRANSFER_MODE = "TransferMode";
        private const string SAVE_MODE = "Mode";
        private const string SYSTEM = "System";
        private const string FILE_NAME = "FileName";
        private const string DISPLAY_LICENSE = "DisplayLicense";
        
        //New constants
        private const string DESCRIPTION = "description";
        private const string NAME = "name";
        private const string MTM = "mtm";
        private const string OS = "os";
        private const string OSLANG = "oslang";
        private const string EQUALS = "=";
        private const string AND = "and";

        /// <summary>
        /// {0} takes mtm and {1} takes os, each inserted inside single quotes; this form and
        /// queryTestPackages are used for databases of version 301 or higher.
        /// </summary>
        private const string queryCandidatePackages = "/Database/Package[./Status='Active' and " +
            "SystemCompatibility/System[telrevex:equals(@mtm,'{0}') and " +
            "telrevex:equals(@os, '{1}')]]";
        /// <summary>
        /// Used for databases below version 301 or without a readable version; it also matches {2}
        /// against the oslang attribute.
        /// </summary>
        private const string queryCandidatePackages_backwardCompatible = "/Database/Package[./Status='Active' and " +
            "SystemCompatibility/System[telrevex:equals(@mtm,'{0}') and " +
            "telrevex:equals(@os, '{1}') and telrevex:equals(@oslang, '{2}')]]";

        /// <summary>
        /// Same shapes as the two queries above, but selecting packages whose Status is Test; used
        /// only in test content mode.
        /// </summary>
        private const string queryTestPackages = "/Database/Package[./Status='Test' and " +
            "SystemCompatibility/System[telrevex:equals(@mtm,'{0}') and " +
            "telrevex:equals(@os, '{1}')]]";
        private const string queryTestPackages_backwardCompatible = "/Database/Package[./Status='Test' and " +
            "SystemCompatibility/System[telrevex:equals(@mtm,'{0}') and " +
            "telrevex:equals(@os, '{1}') and telrevex:equals(@oslang, '{2}')]]";

        /// <summary>
        /// Raised once per matching package with the total number of matches and the 1-based
        /// position of the current match.
        /// </summary>
        public static event DatabaseEvent DataEvent;

        /// <summary>
        /// This method searches the packages database (Database.xml) for all 
        /// the packages that match the system, os and oslanguage parameters
        /// and then returns the descriptor list.
        /// </summary>
        /// <param name="xmlPath">Database file path</param>
        /// <param name="mtm">System mtm</param>
        /// <param name="os">Operating System</param>
        /// <param name="oslang">Operating System language</param>
        /// <param name="agent">User agent</param>
        /// <returns>Descriptor[]: Array of descriptors that match to the
        /// mtm, os and oslanguage arguments</returns>
        public static Telrevex.Helpcenter.Quest.Descriptor[] getDescriptors(string xmlPath,
                                                                    string mtm,
                                                                    string os,
                                                                    string oslang,
                                                                    string agent,
                                                                    bool isNeedCmdFilter = true)
        {

            XPathNavigator nav = null;
            ArrayList lista = new ArrayList(10);
            string queryCandidatePackageXPath;
            bool isFromEvritraCloud = false;

            XPathDocument xdoc;
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // DTDs are ignored and no resolver is set, so no external DTD or entity is fetched
            // while the file is read.
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            readerSettings.XmlResolver = null;
            // The second argument lets StreamReader detect the encoding from a byte order mark.
            using (StreamReader streamReader = new StreamReader(xmlPath, true))
            using (XmlReader xmlReader = XmlReader.Create(streamReader, readerSettings))
            {
                xdoc = new XPathDocument(xmlReader);
            }
            nav = xdoc.CreateNavigator();
            // Defaults to true, so a missing or unparsable version attribute selects the
            // oslang-aware queries.
            bool isBackwardCompatible = true;
            try
            {
                XPathNodeIterator databaseIter = nav.Select("/Database");
                if (databaseIter.MoveNext() && databaseIter.Current.HasAttributes)
                {
                    // Example: version="300" keeps the backward-compatible queries, while
                    // version="301" drops the oslang condition. A missing version gives an empty
                    // string, so Int32.Parse throws and the catch below leaves both flags at their
                    // defaults without reading cloud.
                    if (Int32.Parse(databaseIter.Current.GetAttribute("version", "")) >= 301)
                    {
                        isBackwardCompatible = false;
                    }

                    // When cloud is present and compares equal to "True", GetDescriptor keeps each
                    // package's URL value.
                    String str = databaseIter.Current.GetAttribute("cloud", "");
                    if (str != null && StringUtilities.Compare("True", str, true))
                    {
                        isFromEvritraCloud = true;
                    }
                }
            }
            catch (System.Exception)
            {
                // no-op
            }

            //  Custom Context with needed functions for query
            DatabaseCustomContext myContext = new DatabaseCustomContext((NameTable)nav.NameTable);
            // The telrevex prefix must be registered so the telrevex:equals calls in the query
            // strings resolve through this context.
            myContext.AddNamespace("telrevex", "http://telrevex.local/");
            //
            //  Setup the variables used in the queryCandidatePackages so that it looks for the
            //  format.
            //
            bool useTestMode = false;
            logger.Log(Level.Info, "Command Filter is needed: " + isNeedCmdFilter);
            // Without the command filter, test mode stays off and only Active packages are
            // queried.
            if (isNeedCmdFilter)
            {
                // Read Local Repository AD policy
                String localRepoPath = Util.RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKLM, strCommercialADPolicyRegistryKey, "LocalRepository");
                bool isLocalRepoADPolicySet = !String.IsNullOrEmpty(localRepoPath);

                // Read SZ ContentMode registry
                int filterMode = RegistryUtilities.ReadDWORD(RegistryUtilities.REGUTIL_KEYS.HKLM, strCommercialADPolicyRegistryKey, "ContentMode");
                bool isSelectEvritraTest = filterMode == 1;
                logger.Log(Level.Info, "Local Repo is " + ((isLocalRepoADPolicySet) ? "set to: " + localRepoPath : "not set."));
                logger.Log(Level.Info, "Test Content Mode Policy is " + ((isSelectEvritraTest) ? "set to: " + filterMode : "not set."));

                // Test content mode needs both policies: a non-empty LocalRepository value and
                // ContentMode equal to 1.
                useTestMode = isLocalRepoADPolicySet && isSelectEvritraTest;
                logger.Log(Level.Info, "Test Content Mode is enabled: " + useTestMode);
            }

            // Picks one of four queries, Test or Active status, each with or without the oslang
            // condition. For example, test mode on a version 301 database uses queryTestPackages
            // with mtm and os only.
            if (useTestMode)
            {
                if (isBackwardCompatible)
                {
                    queryCandidatePackageXPath = string.Format(queryTestPackages_backwardCompatible, mtm, os, oslang);
                }
                else
                {
                    queryCandidatePackageXPath = string.Format(queryTestPackages, mtm, os);
                }
            }
            else
            {
                if(isBackwardCompatible)
                {
                    queryCandidatePackageXPath = string.Format(queryCandidatePackages_backwardCompatible, mtm, os, oslang);
                }
                else
                {
                    queryCandidatePackageXPath = string.Format(queryCandidatePackages, mtm, os);
                }
            }

            XPathExpression expr = nav.Compile(queryCandidatePackageXPath);
            // The custom context has to be attached before the expression is selected, or the
            // prefixed functions cannot be resolved.
            expr.SetContext(myContext);

            //
            //  Query the database.
            //
            XPathNodeIterator iterator = nav.Select(expr);

            while (iterator.MoveNext())
            {
                // Example: three matches raise DataEvent with (3,1), (3,2) and (3,3).
                OnDataEvent(iterator.Count, iterator.CurrentPosition);
                // A clone is passed because GetDescriptor moves the current node down into the
                // children, which would otherwise disturb this iteration.
                lista.Add(GetDescriptor(iterator.Clone(), isFromEvritraCloud));
            }

            // With no matches the result is an empty array.
            return lista.ToArray(typeof(Descriptor)) as Descriptor[];
        }

        /// <summary>
        /// This method sets the values from the package node to the 
        /// package-value entities. If the node has more than one element,
        /// it goes thru all of the elements saving them.
        /// </summary>
        /// <param name="iterator">XPathNodeIterator</param>
        /// <returns>Descriptor: Package descriptor containing all
        /// the values of the package node.</returns>
        private static Descriptor GetDescriptor(XPathNodeIterator iterator, bool hostedByEvritraCloud)
        {
            // Reads the Package node's description attribute, then walks its child elements once
            // and copies the recognized ones into the descriptor. Unknown elements are ignored,
            // and when an element repeats, the last value wins.
            Descriptor descriptor = new Descriptor();
            
            if (iterator.Current.HasAttributes)
                descriptor.FileDescription = iterator.Current.GetAttribute(DESCRIPTION, "");
            if (iterator.Current.MoveToFirstChild())
            {
                do
                {
                    switch (iterator.Current.LocalName)
                    {
                        case VERSION:
                            descriptor.Version = iterator.Current.Value;
                            break;
                        case RELEASE_DATE:
                            descriptor.ReleaseDate = iterator.Current.Value;
                            break;
                        case SIZE:
                            // An empty Size becomes 0; otherwise the text is parsed as a long and
                            // then cast to int.
                            if (!iterator.Current.Value.Equals(""))
                                descriptor.Size = (int)long.Parse(iterator.Current.Value);
                            else descriptor.Size = 0;
                            break;
                        // URL is kept only for cloud-hosted databases; otherwise ServerUrl stays
                        // unset.
                        case URL:
                            if (!hostedByEvritraCloud)
                                break;
                            descriptor.ServerUrl = iterator.Current.Value;
                            break;
                        // LocalPath fills the descriptor's Url property, not ServerUrl.
                        case LOCAL_PATH:
                            descriptor.Url = iterator.Current.Value;
                            break;
                        // TransferMode and Mode both write descriptor.Mode, so whichever of them
                        // appears later in the Package wins.
                        case TRANSFER_MODE:
                            descriptor.Mode = iterator.Current.Value;
                            break;
                        case SAVE_MODE:
                            descriptor.Mode = iterator.Current.Value;
                            break;
                        case FILE_NAME:
                            descriptor.FileName = iterator.Current.Value;
                            break;
                        case DISPLAY_LICENSE:
                            descriptor.DisplayLicense = iterator.Current.Value;
                            break;
                        default:
                            break;
                    }
                }
                while (iterator.Current.MoveToNext());
            }
            return descriptor;
            
        }

        /// <summary>
        /// This methods raises the data event
        /// </summary>
        /// <param name="total">Number of elements</param>
        /// <param name="current">Number of current element</param>
        private static void OnDataEvent(int total, int current)
        {
            // The null check lets the event be raised safely when nothing has subscribed.
            if(DataEvent != null)
                DataEvent(total, current);
        }

        public static ILogger Logger
        {
            get { return logger; }
            set { logger = value; }
        }
    }
}
