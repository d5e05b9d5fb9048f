/*
 * Searches a remote catalog service for update packages that match this machine and its attached
 * docks, and turns the matches into Update entries on the shared session. PreProcess checks the
 * vendor and the two server URLs, Start runs the catalog search on a worker thread and blocks
 * until it ends, and PostProcess turns recorded failures into a thrown exception or a session
 * warning before marking the session CANDIDATE. For each machine type the search downloads a
 * descriptor XML, reads the catalog location and SHA-256 checksum from it, downloads and verifies
 * the catalog, and collects package descriptors filtered by OS language. Failures are kept per
 * machine type in catalogGex or once in commonGex. The expected checksum sits in a protected byte
 * buffer that is unprotected only around comparisons.
 */
namespace Tvsu.Engine.Process
{
	using System;
	using System.IO;
	using System.IO.Compression;
	using System.Collections;
	using System.Collections.Generic;
    using System.Management;
    using System.Net;
	using System.Net.NetworkInformation;
    using System.Security;
	using System.Security.AccessControl;
	using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;

	using Telrevex.Util.Log;
	using Telrevex.Helpcenter.Quest;
	using Telrevex.Util;
	using Telrevex.ConnectionSettings;
	using Telrevex.FileDownloader;
	using System.Xml;
	using System.Xml.XPath;

	using Tvsu.Beans;
	using Tvsu.Engine;
	using Tvsu.Environment;
	using Tvsu.FileDownloader;
	using Tvsu.Sdk.Event;
	using Tvsu.Egather;
	using Tvsu.Util;
	using Tvsu.Util.Log;
	using Tvsu.ConnectionSettings;
	using System.Linq;

    /// <summary>
    /// One search pass over one repository; the constructor's index and total only label the
    /// progress text shown to the user.
    /// </summary>
    public class HelpCenterQuestProcess : AbstractProcess
    {
		private readonly string ProcessName = "HelpCenterQuestProcess";
		private readonly string GROUPPROCESSNAME = "HelpCenterGroup";
		private readonly string EVRITRA_HELP_CENTER = "Evritra Help Center";
		public HelpCenterQuestProcess() { }
        private EnvironmentManager environment = EnvironmentManager.Instance;
        private string os;
        private string oslanguage;
        private string clientLevel;
        private string[] certificates;
        private ConnectionSettingsBean connection;
        private Thread launchHCP;
        private Thread egatherThread;
        private TvsuLogger tvsuLogger = TvsuLogger.Instance;
        private Update[] updates;
        /// <summary>
        /// Base folder for package XML paths built in SetUpdates; it is plain concatenation, so it
        /// relies on GetAppDataFolder ending with a separator.
        /// </summary>
        private string sessionTemp = EnvironmentManager.GetAppDataFolder() + @"session\Repository\";
        /// <summary>
        /// Machine types to query, in priority order; PostProcess uses this order to pick which
        /// failure to throw or report.
        /// </summary>
        private List<string> mtmList = new List<string>();
        /// <summary>
        /// Failure per machine type, keyed by the same strings as mtmList; a key is cleared before
        /// each retry so only the last attempt's failure remains.
        /// </summary>
        private Dictionary<string, Exception> catalogGex = new Dictionary<string, Exception>();
        private EgatherParser parser;
        /// <summary>
        /// Set only for failures outside the per-machine-type loop; PostProcess rethrows it before
        /// looking at catalogGex.
        /// </summary>
        private Exception commonGex;
        /// <summary>
        /// Set by Cancel and checked just before the descriptor request is sent, so a cancel that
        /// lands mid-request is seen only on the next attempt.
        /// </summary>
        private bool isCancelled;
        private Telrevex.Helpcenter.LocalRepository.searchingFolderDelegate sfolderDelegate;
        private int indexRep = -1;
        private int totalReps = -1;
        private int retryLimit;
        private int retryWaitTime;
        /// <summary>
        /// UTF-16 bytes of the expected catalog checksum, kept in a byte array so it can be
        /// protected in memory between uses.
        /// </summary>
        byte[] crcByteOfCatalogFile = new byte[0];

    	private bool bForDockFirmware = false;

        /// <summary>
        /// The index and total feed only the "(i of n)" progress label; forDockFirmware narrows the
        /// search to the dock machine type.
        /// </summary>
        public HelpCenterQuestProcess(int nIndex, int nTotal, Telrevex.Helpcenter.LocalRepository.searchingFolderDelegate sfDelegate, bool forDockFirmware = false)
        {
	        bForDockFirmware = forDockFirmware;
            indexRep = nIndex;
            totalReps = nTotal;
            sfolderDelegate = sfDelegate;
            try
            {
                // At most retryLimit + 1 descriptor requests per machine type, with retryWaitTime
                // seconds between them; see the trace in LaunchHelpCenterProcess.
                retryLimit = 2;
                retryWaitTime = 10;
            }
            catch (Exception)
            {
                tvsuLogger.Logger.Log(Level.WARNING, "Exception while getting retryLimit and retryWaitTime values.");
            }
        }

        /// <summary>
        /// Runs before Start and throws instead of returning a status, so any failure here stops
        /// the process before a network request is made.
        /// </summary>
        public override void PreProcess()
        {
            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.SearchingForPackages);
            // Reports which repository of the set is being searched, using the constructor's index
            // and total.
            sfolderDelegate(string.Format("{0} ({1} of {2})", EVRITRA_HELP_CENTER, indexRep, totalReps));
            
            // A vendor of "UNDEFINED" disables the service outright.
            if (string.CompareOrdinal(environment.Vendor, "UNDEFINED") == 0)
            {
                throw new HelpCenterServiceDisableException("Quest is denied for non-Evritra systems.");
            }

            try
            {
                // The server string must contain "://" after at least one character and must parse
                // once "/" is appended, matching how later code builds base URIs; "host/path" has
                // no scheme delimiter and is rejected.
                if (environment.SelectionServer.IndexOf(Uri.SchemeDelimiter) > 0)
                {
                    new Uri(environment.SelectionServer + "/");
                }
                else
                {
                    throw new UriFormatException();
                }
            }
            catch (UriFormatException)
            {
                throw new HelpCenterInvalidServerException();
            }

            // Same check for the package server, with its own exception type so the caller can
            // tell the two configuration errors apart.
            try
            {
                if (environment.HTTPSPackageServerName.IndexOf(Uri.SchemeDelimiter) > 0)
                {
                    new Uri(environment.HTTPSPackageServerName + "/");
                }
                else
                {
                    throw new UriFormatException();
                }
            }
            catch (UriFormatException)
            {
                throw new PackageContentServerProtocolException();
            }
        }

        /// <summary>
        /// Blocks the caller by polling every 300 ms until the catalog thread ends; the gather
        /// thread is started but not waited for.
        /// </summary>
        public override void Start()
        {
            egatherThread = new Thread(LaunchEgather);
            egatherThread.Start();

            launchHCP = new Thread(LaunchHelpCenterProcess);
            // Invariant culture on the worker thread keeps int.Parse of the package count and
            // other formatting independent of the user's locale.
            launchHCP.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            launchHCP.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
            launchHCP.Start();

            while (launchHCP.IsAlive)
            {
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Sets the flag that the request path checks, aborts both worker threads if they exist,
        /// and always ends by throwing UserCancelException.
        /// </summary>
        public override void Cancel()
        {
            isCancelled = true;

            tvsuLogger.Info("Begin threads aborting, because of a cancel command at HelpCenterQuestProcess");
            if (launchHCP != null)
            {
                launchHCP.Abort();
            }

            if (egatherThread != null)
            {
                egatherThread.Abort();
            }
            tvsuLogger.Info("Threads aborted, because of a cancel command at HelpCenterQuestProcess");
            throw new UserCancelException();
        }

        /// <summary>
        /// If every machine type failed, the first one's exception is thrown; if only some failed,
        /// the first failing one in mtmList order becomes session.Gex and the search still counts
        /// as a result. Example: list [A, B] with only B failed sets session.Gex to B's exception
        /// and the state to CANDIDATE.
        /// </summary>
        public override void PostProcess()
        {
            // A failure outside the per-type loop takes priority over any per-type failure.
            if (commonGex != null)
            {
                throw commonGex;
            }
            foreach (KeyValuePair<string, Exception> pair in catalogGex)
            {
                tvsuLogger.Logger.Log(Level.WARNING, "Exception in HelpCenterQuestProcess: " + pair.Key + "+" + pair.Value.Message);
            }
            if (catalogGex.Count > 0)
            {
                if (catalogGex.Count == this.mtmList.Count)
                {
                    throw catalogGex[this.mtmList[0]];
                }
                foreach (string str in this.mtmList)
                {
                    if (catalogGex.ContainsKey(str))
                    {
                        session.Gex = catalogGex[str];
                        break;
                    }
                }
            }
            // Reached only when at least one machine type succeeded or none were recorded as
            // failed.
            session.SessionState = Session.State.CANDIDATE;
        }

        /// <summary>
        /// Builds a fresh event on each read; Percentage stays 0 until GetDescriptors finishes a
        /// catalog and sets it to 100.
        /// </summary>
        public override IEvent progress
        {
            get {
                CommonProcessEvent commonProcessEvent = new CommonProcessEvent();
                commonProcessEvent.Progress = this.Percentage;
                commonProcessEvent.ProcessName = this.processName;
				commonProcessEvent.GroupProcessName = GROUPPROCESSNAME;
                return commonProcessEvent;
            }
        }

        private int percentage = 0;

        private int Percentage
        {
            get
            {
                return percentage;
            }
            set
            {
                percentage = value;
            }
        }

        /// <summary>
        /// Converts between the checksum string and its UTF-16 byte buffer. The getter trims
        /// trailing NUL characters, so any zero padding in the buffer does not reach comparisons;
        /// the methods below call UnProtect before comparing and Protect again on both outcomes.
        /// </summary>
        public string crcOfCatalogFile
        {
            get { return Encoding.Unicode.GetString(crcByteOfCatalogFile).TrimEnd('\0'); }
            set
            {
                if (value != null)
                    crcByteOfCatalogFile = Encoding.Unicode.GetBytes(value);
                else
                    crcByteOfCatalogFile = null;
            }
        }

        public override string processName
        {
            get { return ProcessName; }
        }
		public override string GroupProcessName
		{
			get { return GROUPPROCESSNAME; }
		}

        /// <summary>
        /// Worker-thread body: builds the machine-type list and OS token, fetches and parses one
        /// catalog per machine type, then turns all collected descriptors into session updates.
        /// GetQuestOS must run before the loop because the OS token is part of each descriptor file
        /// name.
        /// </summary>
        private void LaunchHelpCenterProcess()
        {
            try
            {
                tvsuLogger.Logger.Log(Level.INFO, "Launching HelpCenter");
                this.GetMtmList();
                this.GetQuestOS();
                foreach (string str in this.mtmList)
                {
                    CatalogInfo cat = new CatalogInfo();
                    bool needTryAgain = false;
                    int retryCount = 0;
                    bool catalogParsed = false;
                    try
                    {
                        // Retry trace with retryLimit 2: attempt 1 fails with needTryAgain,
                        // retryCount becomes 1 and the thread sleeps 10 s; attempt 2 does the same
                        // with retryCount 2; attempt 3 fails, retryCount 3 exceeds 2 and the loop
                        // exits. So at most three requests and two waits.
                        do
                        {
                            needTryAgain = false;
                            // Drops the failure recorded by the previous attempt so a later
                            // success leaves no stale entry.
                            if (catalogGex.ContainsKey(str))
                            {
                                catalogGex.Remove(str);
                            }
                            catalogParsed = this.GetAndParseCatalogDescriptorFile(out needTryAgain, ref cat, str);
                            // Leaves the loop on success, or on a failure the fetch marked as not
                            // worth retrying.
                            if (!(!catalogParsed && needTryAgain))
                            {
                                break;
                            }
                            if (++retryCount > this.retryLimit)
                            {
                                break;
                            }
                            Logger.Info("GetAndParseCatalogDescriptorFile - Failed request in attempt #" + (retryCount - 1) + ", wait for " + retryWaitTime + " seconds.");
                            Thread.Sleep(retryWaitTime * 1000);
                        } while (retryCount <= this.retryLimit);
                        // The fetch already recorded its failure in catalogGex, so this machine
                        // type is skipped without throwing.
                        if (!catalogParsed)
                        {
                            continue;
                        }
                        this.DownloadCatalogFile(cat);
                        this.GetDescriptors(this.oslanguage, cat);
                        // Records which catalog contributed packages; descriptors from all machine
                        // types accumulate in the shared list until after the loop.
                        session.Sources.Add(cat.UrlOfCatalogFile);
                    }
                    catch (Exception exception)
                    {
                        tvsuLogger.Logger.Log(Level.WARNING, string.Format("Parse catalog file error in mtm: {0} with exception: {1}", str, exception));
                        if (!catalogGex.ContainsKey(str))
                        {
                            catalogGex.Add(str, exception);
                        }
                    }
                }
                // Replaced even when nothing was found, so the session always ends with a list,
                // possibly empty.
                session.UpdateResponse = new ArrayList();
                if ((this.descriptors != null) && (this.descriptors.Count > 0))
                {
                    this.SetUpdates(this.descriptors);
                    foreach (Update update in this.updates)
                    {
                        session.UpdateResponse.Add(update);
                    }
                }
            }
            catch (Telrevex.Helpcenter.Quest.CatalogNotFoundException exception2)
            {
                if (Evritra.VantageService.Utilities.DeviceInformation.Device.Smbios.Manufacturer.ToLowerInvariant().Contains("evritra") == false)
                    commonGex = new Telrevex.Helpcenter.Quest.CatalogNotFoundException(exception2.Message);
            }
            catch (Exception exception3)
            {
                
                TvsuLogger.Instance.Severe("An error ocurred while contacting the help center", exception3);
                // Any other failure is recorded as a download failure for PostProcess to rethrow.
                commonGex = new Telrevex.FileDownloader.DownloadException(exception3.Message);
            }
        }

        /// <summary>
        /// Runs on its own thread and only stores the parser; failures are logged and not recorded
        /// for PostProcess.
        /// </summary>
        private void LaunchEgather()
        {
            tvsuLogger.Logger.Log(Level.INFO, "Launching Egather");
            try
            {
                parser = EgatherManager.Egather;
             }
            catch (Exception exception)
            {
                tvsuLogger.Logger.Log(Level.WARNING, "HelpCenterQuestProcess: Launching Egather in LaunchEgather, ex:" + exception.Message);
            }
        }

        /// <summary>
        /// Server and local locations for one machine type's descriptor and catalog; the URL and
        /// local path of the catalog are filled by GetCatalogFileLocation.
        /// </summary>
        private class CatalogInfo
        {
            public string UrlOfCatalogDescritorFile;
            public string LocalCatalogDescritorFile;
            public string UrlOfCatalogFile;
            public string LocalCatalogFile;
        }

        /// <summary>
        /// Package entries from every catalog processed in this pass, turned into updates once all
        /// machine types are done.
        /// </summary>
        private List<Telrevex.Helpcenter.Quest.Descriptor> descriptors = new List<Telrevex.Helpcenter.Quest.Descriptor>();

        /// <summary>
        /// Downloads one descriptor XML and parses the catalog location and checksum out of it.
        /// Returns true only when parsing succeeded; a WebException is logged, recorded in
        /// catalogGex and reported through needTryAgain, while every other failure propagates as an
        /// exception.
        /// </summary>
        private bool GetAndParseCatalogDescriptorFile(out bool needTryAgain, ref CatalogInfo catalogInfo, string mtm)
        {
            string catalogDescriptorFileName = this.GetCatalogDescriptorFileName(mtm, this.os);
            bool parsed = false;
            needTryAgain = false;
            Uri uri = new Uri(environment.SelectionServer + "/" + catalogDescriptorFileName);
            catalogInfo.UrlOfCatalogDescritorFile = uri.ToString();
            catalogInfo.LocalCatalogDescritorFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"session\" + catalogDescriptorFileName);
            
	        HttpWebRequest request = null;
            HttpWebResponse response = null;
            bool isSocksProxy = false;
            Stream stream = null;
            try
            {
	            Telrevex.Util.SecurityProtocolUtil.SetSecurityProtocol();
                request = (HttpWebRequest)WebRequest.Create(catalogInfo.UrlOfCatalogDescritorFile);
                Tvsu.ConnectionSettings.ConnectionSettings settings = new Tvsu.ConnectionSettings.ConnectionSettings();
                ConnectionSettingsBean connBean = settings.GetConnectionForURL(catalogInfo.UrlOfCatalogDescritorFile);
                // GetProxy returns null for a direct connection and throws if proxy settings are
                // incomplete.
                WebProxy proxy = GetProxy(connBean);
                if (proxy != null)
                {
                    // A proxy from any other connection type is taken as SOCKS and rejected below.
                    if ((connBean.ConnectionType == CONNECTION_TYPE.DIRECT) || (connBean.ConnectionType == CONNECTION_TYPE.PROXY))
                    {
                        request.Proxy = proxy;
                    }
                    else
                    {
                        isSocksProxy = true;
                    }
                }
                else
                {  
                    // With no proxy configured, an empty proxy makes the request go direct instead
                    // of using the system default.
                    request.Proxy = GlobalProxySelection.GetEmptyWebProxy();
                }
                if (isCancelled)
                {
                    tvsuLogger.Logger.Log(Level.INFO, "Cancelled when getting catalog");
                    throw new UserCancelException("Cancelled when getting catalog");
                }

                if (!isSocksProxy)
                {
                    request.AllowAutoRedirect = true;
                    request.Method = "GET";
                    request.UserAgent = environment.HTTPCustomHeader;
                    response = (HttpWebResponse)request.GetResponse();
                    if (response != null)
                    {
                        stream = response.GetResponseStream();
                    }
                    else
                    {
                        throw new Exception("The HttpWebResponse for catalog descriptor file is null.");
                    }
                }
                else
                {
                    // Not a WebException, so it leaves this method and is recorded by the caller's
                    // per-type catch without a retry.
                    throw new Exception("Socks proxy not supported.");
                }
                
				try
				{
                    // A GetCatalogFileLocation result of false becomes
                    // CatalogDescNotFoundException; an XmlException it rethrows becomes
                    // CatalogDescEmptyException. Neither is a WebException, so neither is retried.
                    if (stream != null)
                    {
                        if (!this.GetCatalogFileLocation(stream, ref catalogInfo))
                        {
                            tvsuLogger.Logger.Log(Level.WARNING, "failed to GetCatalogFileLocation");
                            throw new Telrevex.Helpcenter.Quest.CatalogDescNotFoundException("Parse catalog descritor file failed!");
                        }
                        parsed = true;
                    }
				}
				catch (XmlException)
				{
					tvsuLogger.Logger.Log(Level.WARNING, "Catalog descriptor exists but empty");
					throw new Telrevex.Helpcenter.Quest.CatalogDescEmptyException("Catalog descriptor exists but empty!");
				}
            }
            catch (WebException exception)
            {
                tvsuLogger.Logger.Log(Level.WARNING, "Failed to get catalog descriptor file:" + exception.Message);

                // With no network at all the service is reported as disabled instead of as a
                // per-catalog miss; this exception also skips the retry loop.
                if (!Tvsu.Util.Tools.IsNetworkAvailable())
                {
                    tvsuLogger.Logger.Log(Level.WARNING, "Seems it is disconnected from network.");
                    throw new HelpCenterServiceDisableException(exception.Message);
                }
                HttpWebResponse response2 = (HttpWebResponse)exception.Response;
                HttpStatusCode statusCode = HttpStatusCode.Unused;
                // With no response (for example a timeout or name failure) needTryAgain stays
                // false, so only server answers with an unlisted status, such as 500 or 503, cause
                // a retry.
                if (response2 != null)
                {
                    statusCode = response2.StatusCode;
                    switch (statusCode)
                    {
                        // Success codes and 403, 404 and 410 are treated as final answers and
                        // never retried.
                        case HttpStatusCode.OK:
                        case HttpStatusCode.Created:
                        case HttpStatusCode.NoContent:
                        case HttpStatusCode.ResetContent:
                        case HttpStatusCode.PartialContent:
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.NotFound:
                        case HttpStatusCode.Gone:
                            needTryAgain = false;
                            break;
                        default:
                            needTryAgain = true;
                            break;
                    }
                }
                tvsuLogger.Logger.Log(Level.WARNING, "failed to download catalog descriptor file");
                // Records the failure here because the method then returns false instead of
                // throwing.
                if (!catalogGex.ContainsKey(mtm))
                {
                    catalogGex.Add(mtm, new Telrevex.Helpcenter.Quest.CatalogDescNotFoundException(exception.Message));
                }
            }
            finally
            {
                // Runs on every path, including the rethrown parse exceptions.
                if (response != null)
                {
                    response.Close();
                }
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
            }
            return parsed;
        }

        /// <summary>
        /// Builds the proxy for a non-direct connection: host and port, or host only when the port
        /// is 0, plus credentials when authentication is required. Throws ConnectException when the
        /// host or the required user name is missing.
        /// </summary>
        private WebProxy GetProxy(ConnectionSettingsBean connBean)
        {
            WebProxy proxy = null;
            NetworkCredential cred = null;
            if (connBean.ConnectionType == CONNECTION_TYPE.DIRECT)
            {
                return null;
            }
            if (connBean.HostAddress != null)
            {
                if (connBean.HostPort != 0)
                {
                    proxy = new WebProxy(connBean.HostAddress, connBean.HostPort);
                }
                else
                {
                    proxy = new WebProxy(connBean.HostAddress);
                }
                if (connBean.NeedsAuthentication)
                {
                    if (connBean.User != null)
                    {
                        if (connBean.Password != null)
                        {
                            cred = connBean.NetworkCredential(connBean.User, connBean.Password);
                        }
                        else
                        {
                            // A missing password still yields a credential for the user, with a
                            // null secure string.
                            cred = connBean.NetworkCredential(connBean.User, (SecureString)null);
                        }
                        proxy.Credentials = cred;
                    }
                    else
                    {
                        throw new Telrevex.FileDownloader.ConnectException("Authentication required but not User was provided");
                    }
                }
                
            }
            else
            {
                throw new Telrevex.FileDownloader.ConnectException("The connection type was to a proxy server but not HostAddress was provided");
            }
            return proxy;
        }

        /// <summary>
        /// Ensures the local catalog file exists and matches the descriptor's SHA-256 checksum,
        /// reusing a matching local copy without downloading. Returns true on a match and throws
        /// otherwise, so the caller ignores the result.
        /// </summary>
        private bool DownloadCatalogFile(CatalogInfo catalogInfo)
        {
            string hashCode;
            if (File.Exists(catalogInfo.LocalCatalogFile))
            {
                SUMemoryProtecter.UnProtect(ref crcByteOfCatalogFile, System.Security.Cryptography.MemoryProtectionScope.SameProcess);
                hashCode = CrcGenerator.GetSHA256Hash(catalogInfo.LocalCatalogFile);
                tvsuLogger.Logger.Log(Level.INFO, "DownloadCatalogFile " + catalogInfo.LocalCatalogDescritorFile + hashCode + "\n" + this.crcOfCatalogFile);
                // Case-insensitive so upper- and lower-case hex digests compare equal.
                if (string.Compare(hashCode, this.crcOfCatalogFile, true) == 0)
                {
                    SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, System.Security.Cryptography.MemoryProtectionScope.SameProcess);
                    return true;
                }
                else
                {
                    SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, System.Security.Cryptography.MemoryProtectionScope.SameProcess);
                }
            }
            FileToDownloadBean fileBean = new FileToDownloadBean();
            fileBean.ServerPath = catalogInfo.UrlOfCatalogFile;
            fileBean.LocalPath = catalogInfo.LocalCatalogFile;
            GeneralDownloader downloader = new GeneralDownloader();
            // A transfer still marked DOWNLOADING is treated as a failure, as is a false result
            // from the downloader.
            if (!downloader.Download(fileBean) || fileBean.Status == DownloadStatus.DOWNLOADING)
            {
                tvsuLogger.Logger.Log(Level.WARNING, "failed to download catalog file, fileBean.Status:" + fileBean.Status.ToString());
                throw new Telrevex.Helpcenter.Quest.CatalogNotFoundException(downloader.ExceptionMessage);
            }
            // The downloaded file is hashed again; a mismatch means the wrong or a damaged file
            // and raises CatalogErrorException.
            SUMemoryProtecter.UnProtect(ref crcByteOfCatalogFile, System.Security.Cryptography.MemoryProtectionScope.SameProcess);
            if (string.Compare(CrcGenerator.GetSHA256Hash(catalogInfo.LocalCatalogFile), crcOfCatalogFile, true) == 0)
            {
                SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, System.Security.Cryptography.MemoryProtectionScope.SameProcess);
                return true;
            }
            SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, System.Security.Cryptography.MemoryProtectionScope.SameProcess);
            throw new Telrevex.Helpcenter.Quest.CatalogErrorException("CRC Match Failed");
        }

        /// <summary>
        /// Fills mtmList in the order PostProcess relies on: the system's own type first, when the
        /// manufacturer string contains the vendor name, then each non-empty dock type. Throws
        /// CatalogNotFoundException only when the list ends empty on another manufacturer's
        /// machine.
        /// </summary>
        private void GetMtmList()
        {
	        if (bForDockFirmware)
	        {
				mtmList.Add(environment.DockMachineType);
				return; // for dock firmware update, only need dock mt list
	        }
	        
            String manufactuter = Evritra.VantageService.Utilities.DeviceInformation.Device.Smbios.Manufacturer;
            if (manufactuter.ToLowerInvariant().Contains("evritra"))
                mtmList.Add(environment.MTM);
            
				global::Client.tvsu_accesspry.DockManagement.DockMTList.ForEach(dockMT =>
				{
					if (!string.IsNullOrEmpty(dockMT))
						mtmList.Add(dockMT);
				});
				
            
            if (mtmList.Count == 0 && manufactuter.ToLowerInvariant().Contains("evritra") == false)
                throw new Telrevex.Helpcenter.Quest.CatalogNotFoundException("Non-Evritra PC is detected: " + manufactuter);
        }

        /// <summary>
        /// Maps the OS name to the token used in descriptor file names, e.g. "Windows 10" to
        /// "Win10"; any other name gives "Undefined". Also caches the OS language that
        /// GetDescriptors filters by.
        /// </summary>
        private void GetQuestOS()
        {
            switch (environment.QOS)
            {
                case "Windows XP":
                    this.os = "WinXP";
                    break;

                case "Windows Vista":
                    this.os = "WinVista";
                    break;

                case "Windows 7":
                    this.os = "Win7";
                    break;

                case "Windows 8":
                    this.os = "Win8";
                    break;

                case "Windows 10":
                    this.os = "Win10";
                    break;

                case "Windows 11":
                    this.os = "Win11";
                    break;

                default:
                    this.os = "Undefined";
                    break;
            }
            this.oslanguage = environment.QOSLang;
            this.clientLevel = environment.ClientLevel;
            this.certificates = environment.Domains;
        }

        /// <summary>
        /// Trace: "ABCDE" (length 5) gives "ABCDE_Win10_DESC.xml"; "ABCDEFGH" is cut to
        /// "ABCD_Win10_DESC.xml"; "AB" stays "AB_Win10_DESC.xml". A null type gives an empty
        /// string.
        /// </summary>
        private string GetCatalogDescriptorFileName(string mtm, string questOS)
        {
            if (mtm != null)
            {
                // The length test uses the untrimmed value, so "ABCD " passes here and is trimmed
                // to "ABCD".
                if (mtm.Length == 5)
                {
                    return string.Format("{0}_{1}_DESC.xml", mtm.Trim(), questOS);
                }
                if (mtm.Trim().Length >= 4)
                {
                    return string.Format("{0}_{1}_DESC.xml", mtm.Trim().Substring(0, 4), questOS);
                }
                return string.Format("{0}_{1}_DESC.xml", mtm.Trim(), questOS);
            }
            return string.Empty;
        }

        /// <summary>
        /// Scans the descriptor XML for location and checksum elements; if an element repeats, the
        /// last one wins. Returns false when no location is found or any non-XML error occurs,
        /// after clearing the catalog fields and checksum; XmlException is rethrown for the caller
        /// to map.
        /// </summary>
        private bool GetCatalogFileLocation(Stream catalogDescritorFile, ref CatalogInfo catalogInfo)
        {
            try
            {
                string urlOfCatalogFile = null;
                XmlTextReader reader = new XmlTextReader(catalogDescritorFile);
                // A null resolver stops the reader from fetching external DTDs or entities
                // referenced by the downloaded XML.
                reader.XmlResolver = null;

                while (reader.Read())
                {
                    if (reader.Name == "location")
                    {
                        urlOfCatalogFile = reader.ReadString().Trim();
                    }

                    if (reader.Name == "checksum")
                    {
                        // Stored through the property and protected at once, so the plain string
                        // is not kept in a field.
                        this.crcOfCatalogFile = reader.ReadString().Trim();
                        SUMemoryProtecter.Protect(ref crcByteOfCatalogFile,
                                                    System.Security.Cryptography.MemoryProtectionScope.SameProcess);
                        // A 40-character checksum is rejected because only SHA-256 digests are
                        // accepted; the exception lands in this method's own catch and gives
                        // false.
                        if (this.crcOfCatalogFile.Length == 40)
                        {
                            throw new Exception("Cannot process catalog file because the file CRC checksum is not SHA-256");
                        }
                    }
                }
                if (urlOfCatalogFile == null)
                {
                    return false;
                }
                if (urlOfCatalogFile.IndexOf(Uri.SchemeDelimiter) > -1)
                {
                    Uri uri = new Uri(urlOfCatalogFile);
                    if (uri.Scheme == Uri.UriSchemeFile)
                    {
                        string filePath = urlOfCatalogFile.TrimStart("file://".ToCharArray());
                        string localFileName = Path.GetFileName(filePath.Replace("/", @"\"));
                        catalogInfo.UrlOfCatalogFile = new Uri(new Uri(environment.SelectionServer + "/"), filePath).ToString();
                        catalogInfo.LocalCatalogFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session", localFileName);
                    }
                    else
                    {
                        // An http or https location is used as given.
                        catalogInfo.UrlOfCatalogFile = urlOfCatalogFile;
                        catalogInfo.LocalCatalogFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session", Path.GetFileName(urlOfCatalogFile));
                    }
                }
                else
                {
                    if (urlOfCatalogFile.StartsWith("/"))
                    {
                        urlOfCatalogFile = urlOfCatalogFile.TrimStart('/');
                    }
                    catalogInfo.UrlOfCatalogFile = new Uri(new Uri(environment.SelectionServer + "/"), urlOfCatalogFile).ToString();
                    catalogInfo.LocalCatalogFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session", Path.GetFileName(urlOfCatalogFile));
                }
                this.tvsuLogger.Info(string.Format("Catalog file server path = {0}, local path = {1}, CRC = {2}", catalogInfo.UrlOfCatalogFile, catalogInfo.LocalCatalogFile, this.crcOfCatalogFile));
                return true;
            }
            catch (Exception exception)
            {
				if(exception is XmlException)
				{
					// Passed through so GetAndParseCatalogDescriptorFile can report an empty or
					// malformed descriptor as CatalogDescEmptyException.
					throw exception;
				}
                catalogInfo.LocalCatalogFile = null;
                catalogInfo.UrlOfCatalogFile = null;
                this.crcOfCatalogFile = null;
                this.tvsuLogger.Severe("Failed to parse the Catalog Descriptor file.", exception);
                return false;
            }
        }

        /// <summary>
        /// Verifies the local catalog against the expected checksum, then reads its package entries
        /// into descriptors. Entries are kept only when their OS languages include osLang (or no
        /// languages are listed) and their checksum is SHA-256; any parse error becomes
        /// CatalogErrorException.
        /// </summary>
        private void GetDescriptors(string osLang, CatalogInfo catalogInfo)
        {
            if ((catalogInfo.LocalCatalogFile == null) || !File.Exists(catalogInfo.LocalCatalogFile))
            {
                throw new Telrevex.Helpcenter.Quest.CatalogNotFoundException("localCatalogFile doesn't exist");
            }

            FileStream catalogFileStream = new FileStream(catalogInfo.LocalCatalogFile, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Hash and parse share one stream, so the position is reset to 0 afterwards before the
            // XML is loaded.
            SUMemoryProtecter.UnProtect(ref crcByteOfCatalogFile, System.Security.Cryptography.MemoryProtectionScope.SameProcess);
            if (string.Compare(CrcGenerator.GetSHA256Hash(catalogFileStream), this.crcOfCatalogFile, true) != 0)
            {
                SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, System.Security.Cryptography.MemoryProtectionScope.SameProcess);
                if (catalogFileStream != null)
                {
                    catalogFileStream.Close();
                }
                throw new Telrevex.Helpcenter.Quest.CatalogErrorException("Failed to download Catalog file.");
            }
            SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, System.Security.Cryptography.MemoryProtectionScope.SameProcess);

            catalogFileStream.Position = 0;
            try
            {
                XPathDocument document = new XPathDocument(catalogFileStream);
                catalogFileStream.Close();
                XPathNavigator navigator = document.CreateNavigator();
                navigator.MoveToFirstChild();
                XPathNavigator navigator2 = navigator.Clone();
                navigator2.MoveToFirstAttribute();
                // The first attribute of the first top-level node holds the package count; a count
                // of 0 adds nothing, and a non-number ends in CatalogErrorException through the
                // catch below.
                int packageCount = int.Parse(navigator2.Value);
                tvsuLogger.Logger.Log(Level.INFO, "Package count: " + packageCount.ToString());
                if (packageCount != 0)
                {
                    // MoveToNext steps to a following sibling when one exists; when none exists
                    // the navigator stays put and the entries are read from the count node's own
                    // children.
                    navigator.MoveToNext();
                    navigator.MoveToFirstChild();
                    do
                    {
                        XPathNavigator navigator3 = navigator.Clone();
						Telrevex.Helpcenter.Quest.Descriptor item = new Telrevex.Helpcenter.Quest.Descriptor();
						// A Signature element ends the list of entries.
						if(navigator3.Name =="Signature")
						{
							break;
						}
                        // Each entry's children must come in the order location, category,
                        // oslangs, checksum; any other order throws.
                        navigator3.MoveToFirstChild();
                        if (navigator3.Name != "location")
                        {
                            throw new Telrevex.Helpcenter.Quest.CatalogErrorException();
                        }
                        item.Url = navigator3.Value.Trim();
                        if (item.Url.ToLower().StartsWith("http") && !item.Url.ToLower().StartsWith("https"))
                        {
                            item.Url = "https" + item.Url.Substring(item.Url.ToLower().IndexOf("http") + 4);
                        }

                        navigator3.MoveToNext();
                        if (navigator3.Name != "category")
                        {
                            throw new Telrevex.Helpcenter.Quest.CatalogErrorException();
                        }
                        item.Category = navigator3.Value;
                        navigator3.MoveToNext();
                        if (navigator3.Name != "oslangs")
                        {
                            throw new Telrevex.Helpcenter.Quest.CatalogErrorException();
                        }
                        // An entry with an empty oslangs list is kept for every language.
                        if (navigator3.HasChildren)
                        {
                            bool languageMatched = false;
                            if (navigator3.MoveToFirstChild())
                            {
                                do
                                {
                                    // Case-insensitive match, plus "JA" in the catalog accepted
                                    // for the "JP" language code; MoveToParent returns to oslangs
                                    // so the next step reaches checksum.
                                    if ((string.Compare(navigator3.Value.Trim(), osLang, true) == 0) || ((navigator3.Value.Trim().ToUpper() == "JA") && (osLang.ToUpper() == "JP")))
                                    {
                                        languageMatched = true;
                                        navigator3.MoveToParent();
                                        break;
                                    }
                                }
                                while (navigator3.MoveToNext());
                            }
                            if (!languageMatched)
                            {
                                // Inside a do-while, continue jumps to the loop condition and
                                // moves to the next entry.
                                continue;
                            }
                        }

                        navigator3.MoveToNext();
                        if (navigator3.Name != "checksum")
                        {
                            throw new Telrevex.Helpcenter.Quest.CatalogErrorException();
                        }
                        // A 40-character checksum is not SHA-256, so the entry is logged and left
                        // out.
                        if (navigator3.Value.Trim().Length == 40)
                        {

                            tvsuLogger.Logger.Log(Level.INFO, string.Format("Cannot process {0} because the package CRC checksum is not SHA-256", item.Url));
                        }
                        else
                        {
                            item.SHA256 = navigator3.Value.Trim();
                            // Only URL, category, checksum and source come from the catalog; the
                            // remaining fields get fixed placeholder values.
                            item.FileName ="PlaceHolder";
                            item.FileDescription = "PlaceHolder";
                            item.Version = "1.0.0.0";
                            item.ReleaseDate = "2011-1-1";
                            item.Size = 4096;
                            item.Mode = "ASCII";
                            item.Source = catalogInfo.UrlOfCatalogFile;
                            this.descriptors.Add(item);
                        }
                    }
                    while (navigator.MoveToNext());
                }
            }
            catch (Exception exception)
            {
                if (catalogFileStream != null)
                {
                    catalogFileStream.Close();
                }
                tvsuLogger.Logger.Log(Level.WARNING, "Parse catalog file error: ",exception);
                throw new Telrevex.Helpcenter.Quest.CatalogErrorException();
            }
            // Reached only when the catalog parsed without error.
            Percentage = 100;
            tvsuLogger.Logger.Log(Level.INFO, "Finish Processing the catalog file.");
        }

        /// <summary>
        /// Turns each descriptor into an Update with file name, local package folder and server
        /// directory URL. A descriptor whose URL fails to process gets placeholder paths so the
        /// rest of the list is still built.
        /// </summary>
        private void SetUpdates(List<Telrevex.Helpcenter.Quest.Descriptor> list)
        {
            this.updates = new Update[list.Count];
            string packageServerName = environment.HTTPSPackageServerName;
            string packageFolder = string.Empty;
            for (int i = 0; i < list.Count; i++)
            {
                Update item = new Update();
                Telrevex.Helpcenter.Quest.Descriptor temp = list[i];
                try
                {
                    if (temp.Url.IndexOf(Uri.SchemeDelimiter) > -1)
                    {
                        Uri uriPath = new Uri(temp.Url);

                        if (uriPath.Scheme == Uri.UriSchemeFile)
                        {
                            // File-scheme URL: after the leading character set is stripped, the
                            // path is resolved against the package server instead of the selection
                            // server.
                            string tempFile = this.sessionTemp + temp.Url.TrimStart("file://".ToCharArray()).Replace("/", @"\");
                            item.FileName = Path.GetFileName(tempFile);
                            // The folder name is the file name minus "_2_.xml", e.g. "abc_2_.xml"
                            // gives folder "abc"; doubled backslashes are then collapsed.
                            packageFolder = tempFile.Substring(tempFile.LastIndexOf(@"\") + 1);
                            packageFolder = packageFolder.Replace("_2_.xml", "");
                            packageFolder = EnvironmentManager.GetAppDataFolder() + @"session\Repository\" + packageFolder + @"\";
                            packageFolder = packageFolder.Replace(@"\\", @"\");
                            item.LocalPath = packageFolder;
                            string tempServSide = new Uri(new Uri(packageServerName + "/"), temp.Url.TrimStart("file://".ToCharArray())).ToString();
							item.ServerURL = tempServSide.Substring(0, tempServSide.LastIndexOf("/") + 1);
                        }
                        else
                        {
                            string tempFile = this.sessionTemp + uriPath.AbsolutePath.Replace("/", @"\");
                            item.FileName = Path.GetFileName(uriPath.AbsolutePath);
                            packageFolder = tempFile.Substring(tempFile.LastIndexOf(@"\") + 1);
                            packageFolder = packageFolder.Replace("_2_.xml", "");
                            packageFolder = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session", "Repository", packageFolder) + Path.DirectorySeparatorChar;
                            packageFolder = packageFolder.Replace(@"\\", @"\");
                            item.LocalPath = packageFolder;
                            item.ServerURL = uriPath.ToString().Substring(0, uriPath.ToString().LastIndexOf("/") + 1);
                        }
                    }
                    else
                    {
                        if (temp.Url.StartsWith("/"))
                        {
                            temp.Url = temp.Url.TrimStart('/');
                        }
                        string tempFile = this.sessionTemp + temp.Url.Replace("/", @"\");
                        item.FileName = Path.GetFileName(tempFile);
                        item.LocalPath = tempFile.Substring(0, tempFile.LastIndexOf(@"\") + 1);
                        packageFolder = tempFile.Substring(tempFile.LastIndexOf(@"\") + 1);
                        packageFolder = packageFolder.Replace("_2_.xml", "");
                        packageFolder = EnvironmentManager.GetAppDataFolder() + @"session\Repository\" + packageFolder + @"\";
                        packageFolder = packageFolder.Replace(@"\\", @"\");
                        item.LocalPath = packageFolder;
                        item.ServerURL = new Uri(new Uri(packageServerName + "/"), temp.Url.Substring(0, temp.Url.LastIndexOf("/") + 1)).ToString();
                    }
                }
                catch (Exception)
                {
                    // Placeholder entry for a URL that could not be processed; the catalog fields
                    // below are still copied.
                    item.FileName = "NonExist.foo";
                    item.LocalPath = sessionTemp + "NonExist" + @"\";
                    item.ServerURL = packageServerName + "/";
                }

                item.Category = temp.Category;
                item.XMLFileSize = temp.Size;
                // Each update points to the package server configured in the environment,
                // whichever catalog listed it.
                item.RepositoryLocation = packageServerName;
                item.XMLSHA256 = temp.SHA256;
                item.Source = temp.Source;
                this.updates[i] = item;
                this.tvsuLogger.Info(i.ToString() + ".- " + this.updates[i].FileName + "Path: " + this.updates[i].LocalPath);
            }
        }

    }

    /// <summary>
    /// Thrown by PreProcess when the vendor is undefined and by the descriptor fetch when no
    /// network is available.
    /// </summary>
    public class HelpCenterServiceDisableException : Exception
    {
        public HelpCenterServiceDisableException()
        {
        }

        public HelpCenterServiceDisableException(string msg)
            : base(msg)
        {
        }

        public HelpCenterServiceDisableException(string msg, Exception inner)
            : base(msg, inner)
        {
        }
    }
}
