using System;
using System.Collections;
using System.Runtime.Serialization;
using Telrevex.XmlPackageProcessor;
using Telrevex.FileDownloader;
using Telrevex.Util;
using Tvsu.Gur;
using Tvsu.Nls;
using Tvsu.Environment;
using System.IO;
using System.Text;
using System.Reflection;

namespace Tvsu.Beans
{
    /// <summary>
    /// This class represents an Update entity that would be downloaded,
    /// installed or pending in the repository.
    /// </summary>
    [Serializable]
    public class Update : ISerializable
    {
        private string source = string.Empty;
        private string hardwareId = string.Empty;
        private string repositoryLocation = string.Empty;
        [NonSerialized]
        private PackageProcessor packageProcessor;

        [NonSerialized]
        private UpdateDetector detector;

        // Stores the status of this update in the repository.
        private UpdateStatus status;

        // Stores the original package element object that this repository
        // object held.
        private PackageElement packageElement;

        // Stores the date this update was 'deferred' if the user decided
        // not to install the update.
        private long deferredDate;

        // Names of the physical files that this update holds during packing in TVUFile
        private string fileName;

        // Server address of this update
        private string serverURL;

        // Stores the absolute path of the folder to place this update locally
        // on the user's desktop.
        // i.e. e:\IBMTOOLS\repository\Id Of Update
        private string localPath;

        // system language to display
        private static string language;

        [NonSerialized]
        private string checkDuration = "";

        // Title for this update in the Repository user interface list.
        private string title;

        private bool displayLicense = true;

        private const string SCHEMA229 = "PCDSchema2_29.xsd";
        private const string SCHEMA230 = "PCDSchema2_30.xsd";
        private const string SCHEMA230X = "PCDSchema2_30X.xsd";
        private const string SCHEMA231 = "PCDSchema2_31.xsd";
        private long installDate = 0;
        private long xMLFileSize = 0;
        private string xMLSHA256 = null;
        private RepositoryTypes repositoryType;
        private string category;


        /// <summary>
        /// Constructor for update when it is initially detected.
        /// The state is set to CANDIDATE
        /// </summary>
        public Update()
        {
            Status = UpdateStatus.CANDIDATE;
        }

        /// <summary>
        /// Used for loading the Update from a file
        /// </summary>
        /// <param name="path">Path of the file</param>
        /// <param name="fsXmlFile">Stream for the file</param>
        public Update(string path, Stream fsXmlFile)
        {
            packageProcessor = new PackageProcessor();
            packageProcessor.File = path;
            packageProcessor.LoadFromFile(fsXmlFile);
            Status = UpdateStatus.CANDIDATE;
            Package = packageProcessor.Package;
            LocalPath = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            FileName = path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1,
                path.Length - path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar)).Length - 1);
        }

        public Update(SerializationInfo info, StreamingContext context)
        {
            DeSerialize(info, context, this);
        }

        #region ISerializable Members

        /// <summary>
        /// Deserialized and Serializable only a part of the class.
        /// This could be skipped if we add [NonSerialized] before Fields that we skip.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>

        public void DeSerialize(SerializationInfo info, StreamingContext context, object obj)
        {
            FieldInfo[] fields = obj.GetType().
                                 GetFields(BindingFlags.NonPublic |
                                           BindingFlags.Instance |
                                           BindingFlags.Public);
            foreach (FieldInfo field in fields)
            {
                try
                {
                    string name = field.Name;
                    Object value = info.GetValue(name, field.FieldType);

                    field.SetValue(obj, value);
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("status", status);
            info.AddValue("packageElement", packageElement);
            info.AddValue("deferredDate", deferredDate);
            info.AddValue("fileName", fileName);
            info.AddValue("serverURL", serverURL);
            info.AddValue("localPath", localPath);
            info.AddValue("language", language);
            info.AddValue("title", title);
            info.AddValue("SCHEMA229", SCHEMA229);
            info.AddValue("SCHEMA230", SCHEMA230);
            info.AddValue("SCHEMA230X", SCHEMA230X);
            info.AddValue("SCHEMA231", SCHEMA231);
            info.AddValue("installDate", installDate);
            info.AddValue("xMLFileSize", xMLFileSize);
            info.AddValue("repositoryType", repositoryType);
            info.AddValue("repositoryLocation", repositoryLocation);
            info.AddValue("xMLSHA256", xMLSHA256);
            info.AddValue("source", source);
        }
        #endregion

        #region Equals
        /// <summary>
        /// Equality check for updates. This is used
        /// in the repository when inserting previously
        /// deferred update to keep a copy in the repository
        /// cache when the package path is replaced with
        /// cachePath
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            bool isEqual = false;

            Update other = obj as Update;
            if (other != null)
            {
                isEqual = object.Equals(status, other.status)
                          && object.Equals(packageElement, other.packageElement)
                          && object.Equals(deferredDate, other.deferredDate)
                          && object.Equals(fileName, other.fileName)
                          && object.Equals(serverURL, other.serverURL)
                          && object.Equals(localPath, other.localPath)
                          && object.Equals(title, other.title)
                && object.Equals(installDate, other.installDate)
                && object.Equals(xMLFileSize, other.xMLFileSize)
                && object.Equals(repositoryType, other.repositoryType)
                && object.Equals(repositoryLocation, other.repositoryLocation)
                && object.Equals(xMLSHA256, other.xMLSHA256)
                && object.Equals(source, other.source);
            }

            return isEqual;
        }

        #endregion


        /// <summary>
        /// Returns unique ID of this update.
        /// </summary>
        public string Id
        {
            get
            {
                return packageElement.Id;
            }
        }

        public string Source
        {
            get
            {
                return source;
            }
            set
            {
                source = value;
            }
        }
        /// <summary>
        /// Returns if this update is CRITICAL or RECOMMENDED.
        /// </summary>
        public string Severity
        {
            get
            {
                return packageElement.Severity?.Type.ToString();
            }
        }

        /// <summary>
        /// Gets/Sets check duration. Has value only after a check was done.
        /// </summary>
        public string CheckDuration
        {
            get { return checkDuration; }
            set { checkDuration = value; }
        }

        /// <summary>
        /// Gets/Sets the update detector
        /// </summary>
        public UpdateDetector Detector
        {
            get { return detector; }
            set { detector = value; }
        }

        /// <summary>
        /// Status of the update.
        /// </summary>
        public UpdateStatus Status
        {
            get { return status; }
            set { status = value; }
        }

        /// <summary>
        /// Get the package element associated with this update.
        /// </summary>
        public PackageElement Package
        {
            get { return packageElement; }
            set { packageElement = value; }
        }

        /// <summary>
        /// Gets/sets the repository server location value
        /// </summary>
        public string RepositoryLocation
        {
            get { return repositoryLocation; }
            set { repositoryLocation = value; }
        }

        /// <summary>
        /// Get the date this update was last deferred.
        /// </summary>
        public long DeferredDate
        {
            get { return deferredDate; }
            set { deferredDate = value; }
        }

        /// <summary>
        /// Get the file name of the update.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// Get the path on the server this update is stored.
        /// </summary>
        public string ServerURL
        {
            get { return serverURL; }
            set { serverURL = value; }
        }

        /// <summary>
        /// Get the path on the client machine that this update is
        /// to be stored. i.e. absolute path of the package file.
        /// </summary>
        public string LocalPath
        {
            get { return localPath; }
            set { localPath = value; }
        }

        /// <summary>
        /// The single language string key that includes both language and os version detail. 
        /// </summary>
        public static string Language
        {
            get { return language; }
            set { language = value; }
        }
        /// <summary>
        /// Disk space needed to download/deploy the update.
        /// </summary>
        public long DiskSpaceNeeded
        {
            get { return Package.DiskSpaceNeeded.Space; }
        }

        /// <summary>
        /// Get the download size of this update.
        /// </summary>
        public long DownloadSize
        {
            get
            {
                long downloadSize = 0;
                // In case of core packages where the installer tag
                // is null, summing the installer sizes would fail
                if (Package.Files.Installers != null)
                {
                    FileList installFiles = Package.Files.Installers;
                    foreach (FileElement fe in (ElementList)installFiles)
                    {
                        downloadSize += fe.Size;
                    }
                }
                return downloadSize;
            }
        }

        /// <summary>
        /// Gets the descriptive title of this update in the local language.
        /// </summary>
        public string Title
        {
            get
            {
                for (int counter = 0; counter < Package.Title.Descs.Length; counter++)
                {
                    if (StringUtilities.Compare(NlsResources.Instance.PluginLanguage, Package.Title.Descs[counter].Id.ToString(), true))
                    {
                        title = Package.Title.Descs[counter].Value;
                        return title;
                    }
                    else
                    {
                        if (StringUtilities.Compare(Package.Title.Default.ToString(), Package.Title.Descs[counter].Id.ToString(), true))
                        {
                            title = Package.Title.Descs[counter].Value;
                        }
                    }
                }
                return title;
            }
        }

        /// <summary>
        /// Get install command(s) for this update.
        /// </summary>
        public ManualInstallCommands GetManualInstallCommands
        {
            get
            {
                ManualInstallCommands manualInstallCommand = null;
                if (Package.ManualInstall != null)
                {
                    manualInstallCommand = new ManualInstallCommands();
                    if (Package.ExtractCommand != null && RepositoryType != RepositoryTypes.PRELOAD)
                    {
                        manualInstallCommand.ExtractCommand =
                            PathExpander.getExpandedPath(Package.ExtractCommand.Command, true);
                    }
                    manualInstallCommand.Type = Package.ManualInstall.Type;
                    CmdlineElement tempCommand = ManualCmdlineElement;
                    if (tempCommand != null)
                    {
                        manualInstallCommand.ManualInstallCommand =
                            PathExpander.getExpandedPath(tempCommand.Commad, true);
                        manualInstallCommand.UserContext = tempCommand.UserContext;
                    }
                }
                return manualInstallCommand;
            }
        }
        /// <summary>
        /// Gets command line element for CMD based install
        /// </summary>
        private CmdlineElement ManualCmdlineElement
        {
            get
            {
                CmdlineElement defaultCmdline = null;
                Language defaultLang = packageElement.ManualInstall.Default;
                foreach (CmdlineElement cmd in packageElement.ManualInstall.Cmdline)
                {
                    // If Pacakge System language is 
                    // same at plugin then return element
                    if (cmd.Id.ToString() == NlsResources.Instance.PluginLanguage)
                    {
                        return cmd;
                    }
                    // Store Default element
                    if (cmd.Id == defaultLang)
                    {
                        defaultCmdline = cmd;
                    }
                }
                // If no mathcing or default
                // return default
                return defaultCmdline;
            }
        }

        /// <summary>
        /// Get install command(s) for this update.
        /// </summary>
        public InstallCommands GetInstallCommands
        {
            get
            {
                InstallCommands installCommand = null;
                if (Package.Install != null)
                {
                    installCommand = new InstallCommands();
                    if (Package.ExtractCommand != null && RepositoryType != RepositoryTypes.PRELOAD)
                    {
                        installCommand.ExtractCommand =
                            PathExpander.getExpandedPath(Package.ExtractCommand.Command, true);
                    }
                    installCommand.LocalPath = LocalPath;
                    installCommand.Type = Package.Install.Type;
                    installCommand.ReturnType = Package.Install.ReturnType;
                    if (Package.Install.ReturnType == ReturnCodeType.IGNORE)
                    {
                        installCommand.RC = Package.Install.RC;
                        installCommand.RCfailure = null;
                    }
                    else if (Package.Install.ReturnType == ReturnCodeType.CAPTURE)
                    {
                        installCommand.RCfailure = Package.Install.RCfailure;
                        installCommand.RC = null;
                    }
                    if (Package.Install.RCcancel != "")
                    {
                        installCommand.RCcancel = Package.Install.RCcancel;
                    }

                    if (Package.Install.Type == InstallType.INF)
                    {
                        INFCmdElement tempCommand = InfLineElement;
                        if (tempCommand != null)
                        {
                            installCommand.InfFile = PathExpander.getExpandedPath(tempCommand.INFfile);
                            installCommand.Manufacturer = tempCommand.MFG;
                            installCommand.DeviceDescriptors = tempCommand.DeviceDesc;
                        }
                    }
                    else
                    {
                        CmdlineElement tempCommand = CmdlineElement;
                        if (tempCommand != null)
                        {
                            installCommand.InstallCommand =
                                PathExpander.getExpandedPath(tempCommand.Commad, true);
                            installCommand.UserContext = tempCommand.UserContext;
                        }
                    }
                }
                return installCommand;
            }
        }

        /// <summary>
        /// Gets command line element required for CMD install
        /// </summary>
        private CmdlineElement CmdlineElement
        {
            get
            {
                CmdlineElement defaultCmdline = null;
                Language defaultLang = packageElement.Install.Default;
                foreach (CmdlineElement cmd in packageElement.Install.Cmdline)
                {
                    // If Pacakge System language is 
                    // same at plugin then return element
                    if (cmd.Id.ToString() == NlsResources.Instance.PluginLanguage)
                    {
                        return cmd;
                    }
                    // Store Default element
                    if (cmd.Id == defaultLang)
                    {
                        defaultCmdline = cmd;
                    }
                }
                // If no mathcing or default
                // return default
                return defaultCmdline;
            }
        }

        /// <summary>
        /// Gets Inf info required for Inf install
        /// </summary>
        private INFCmdElement InfLineElement
        {
            get
            {
                if (packageElement.Install.INFCmd == null)
                {
                    return null;
                }
                INFCmdElement[] cmdList = packageElement.Install.INFCmd;
                Language defaultLang = packageElement.Install.Default;
                INFCmdElement defaultCmdline = null;
                foreach (INFCmdElement INFEl in cmdList)
                {
                    // If Pacakge System language is 
                    // same at plugin then return element
                    if (INFEl.Id.ToString() == NlsResources.Instance.PluginLanguage)
                    {
                        return INFEl;
                    }
                    // Store Default element
                    if (INFEl.Id == defaultLang)
                    {
                        defaultCmdline = INFEl;
                    }
                }
                // If no mathcing or default
                // return default
                return defaultCmdline;
            }
        }

        public bool LicenseAvailable
        {
            get
            {
                if (!DisplayLicense)
                {
                    return false;
                }
                if (GetFiles(Package.Files.Licenses).Count > 0)
                {
                    return true;
                }
                return false;
            }
        }


        public bool IsReadmeExist
        {
            get
            {
                foreach (FileToDownloadBean licenseBean in GetFiles(Package.Files.Readmes))
                {
                    if (File.Exists(licenseBean.ServerPath))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Gets or sets Install Date
        /// </summary>
        public long InstallDate
        {
            get { return installDate; }
            set { installDate = value; }
        }

        /// <summary>
        /// Gets or sets XML File Size
        /// </summary>
        public long XMLFileSize
        {
            get { return xMLFileSize; }
            set { xMLFileSize = value; }
        }

        /// <summary>
        /// Gets or sets XML File SHA256
        /// </summary>
        public string XMLSHA256
        {
            get { return xMLSHA256; }
            set { xMLSHA256 = value; }
        }

        /// <summary>
        /// Gets or sets Category
        /// </summary>
        public string Category
        {
            get { return category; }
            set { category = value; }
        }

        /// <summary>
        /// To get urI of the package.
        /// </summary>
        public string URL
        {
            get
            {
                if (Package.Url == null)
                {
					return string.Empty;
				}
				else
                {
                	string urlStr = string.Empty;
                	string defaultUrlStr = string.Empty;
	                for (int counter = 0; counter < Package.Url.Descs.Length; counter++)
	                {
	                    if (LevelVersionParser.parseOsLang(Package.Url.Descs[counter].Id.ToString(), NlsResources.Instance.PluginLanguage))
	                    {
	                        urlStr = Package.Url.Descs[counter].Desc;
	                        break;
	                    }
	                    else
	                    {
	                        if (StringUtilities.Compare(Package.Url.Descs[counter].Id.ToString(), Package.Url.Default.ToString(), true))
	                        {
	                            defaultUrlStr = Package.Url.Descs[counter].Desc;
	                        }
	                    }
	                }

                    if (urlStr.Length > 0)
                        return urlStr;

                    return defaultUrlStr;
                }
            }
        }

        /// <summary>
        /// To get summary of the package.
        /// </summary>
        public string Summary
        {
            get
            {
                if (Package.Summary == null)
                {
					return string.Empty;
				}
				else
                {
					string summaryStr = string.Empty;
                	string defaultSummaryStr = string.Empty;
	                for (int counter = 0; counter < Package.Summary.Descs.Length; counter++)
	                {
	                    if (LevelVersionParser.parseOsLang(Package.Summary.Descs[counter].Id.ToString(), NlsResources.Instance.PluginLanguage))
	                    {
	                        summaryStr = Package.Summary.Descs[counter].Desc;
	                        break;
	                    }
	                    else
	                    {
	                        if (StringUtilities.Compare(Package.Summary.Descs[counter].Id.ToString(), Package.Summary.Default.ToString(), true))
	                        {
	                            defaultSummaryStr = Package.Summary.Descs[counter].Desc;
	                        }
	                    }
	                }
	                
	                if (summaryStr.Length > 0)
	                    return summaryStr;
	                
	                return defaultSummaryStr;
                }
            }
        }

        /// <summary>
        /// Gets or sets Repository type
        /// </summary>
        public RepositoryTypes RepositoryType
        {
            get { return repositoryType; }
            set { repositoryType = value; }
        }

        public bool DisplayLicense
        {
            get { return displayLicense; }
            set { displayLicense = value; }
        }

        public string AppIconPath
        {
            get
            {
                if (packageElement.AppIcon != null)
                {
                    return packageElement.AppIcon.AppIcon;
                }
                return "";
            }
        }
        /// <summary>
        /// Gets or sets Hardware Id
        /// </summary>
        public string HardwareId
        {
            get { return hardwareId; }
            set { hardwareId = value; }
        }

        /// <summary>
        /// Function that returns the files that belong to a file type
        /// i.e.
        /// <Installers Type="0">
        /// 	<FILE Id="Win2K" B="4083616" F="gopher.exe" C="d1a274452149a207bac2a0aa194738330fbcdfa0a52c69efc89874e0cec737fd"/>
        /// 	<FILE Id="Win9x" B="3879128" F="gopher98.exe" C="d9c94515c7e8cef426b501186e111917224ae30137867d0eddc986062761eba3"/>
        /// </Installers>
        /// 
        /// The files returned will be :
        /// gopher.exe and gopher98.exe for Installers
        /// LicenseType_x.txt for Licenses
        /// LicenseType_y.txt for Licenses.
        /// 
        /// If the file type does not contain os language id's we launch all. 
        /// For Licenses this is the single language
        /// Win2000English.txt
        /// Vs.
        /// 
        /// <Licenses Type="5">
        /// 	<File B="2194" F="LicenseType_x.txt"
        /// 	  Id="Win2000English" />
        /// 	<File B="2193" F="LicenseType_y.txt"
        /// 	  Id="WinMe2000English" />
        /// 	<File B="2193" F="LicenseType_Z.txt"
        /// 	  Id="XP2003English" />
        /// 	<File B="2193" F="LicenseType_1.txt"
        /// 	  Id="W2003English" />
        ///		<File B="2193" F="License.txt" Id="AllWindows" />
        /// </Licenses>
        /// 
        /// For others:
        /// <Externals Type="3">
        /// 	<FILE Id="Win2K" B="4083616" F="MSIBM.exe" C="d1a274452149a207bac2a0aa194738330fbcdfa0a52c69efc89874e0cec737fd"/>
        /// 	<FILE Id="Win9x" B="4083616" F="MSIBM.exe" C="d1a274452149a207bac2a0aa194738330fbcdfa0a52c69efc89874e0cec737fd"/>
        /// 	<FILE Id="All" B="4083616" F="MSIBM.exe" C="d1a274452149a207bac2a0aa194738330fbcdfa0a52c69efc89874e0cec737fd"/>
        /// </Externals>
        /// 
        /// The file launched is MSIBM.exe
        /// </summary>
		/// <param name="fileType"></param>
        private IList GetFiles(FileList fileType)
        {
            if (fileType == null)
            {
                return new ArrayList();    //Empty Arraylist 
            }

            if (fileType.Type == FileListType.INSTALLERS
                || fileType.Type == FileListType.EXTERNALS
                || fileType.Type == FileListType.OTHER)
            {
                IList files = new ArrayList();

                for (int i = 0; (i < ((ElementList)fileType).Count); i++)
                {
                    if (RepositoryType != RepositoryTypes.PRELOAD)
                    {
                        FileToDownloadBean file = new FileToDownloadBean();
                        file.LocalPath = LocalPath + fileType[i].Name;
                        file.ServerPath = serverURL + fileType[i].Name;
                        file.CRC = fileType[i].CRC;
                        file.Size = fileType[i].Size;
                        file.RepositoryLocation = RepositoryLocation;
                        files.Add(file);
                    }
                }
                return files;
            }
			else if (fileType.Type == FileListType.LICENSES
                 || fileType.Type == FileListType.README)
            {
                IList returnList = new ArrayList();
                IList defaultReturnList = new ArrayList();
                for (int i = 0; (i < ((ElementList)fileType).Count); i++)
                {
                    if (StringUtilities.Compare(NlsResources.Instance.PluginLanguage, fileType[i].Id.ToString(),
                                                true))
                    {
                        FileToDownloadBean file = new FileToDownloadBean();
                        file.LocalPath = LocalPath + fileType[i].Name;
                        file.ServerPath = serverURL + fileType[i].Name;
                        file.CRC = fileType[i].CRC;
                        file.Size = fileType[i].Size;
                        file.RepositoryLocation = RepositoryLocation;
                        returnList.Add(file);
                    }
                    else
                    {
                        if (StringUtilities.Compare(fileType[i].Id.ToString(), fileType.Default.ToString(), true))
                        {
                            FileToDownloadBean file = new FileToDownloadBean();
                            file.LocalPath = LocalPath + fileType[i].Name;
                            file.ServerPath = serverURL + fileType[i].Name;
                            file.CRC = fileType[i].CRC;
                            file.Size = fileType[i].Size;
                            file.RepositoryLocation = RepositoryLocation;
                            defaultReturnList.Add(file);
                        }
                    }
                }
                if (returnList.Count > 0)
                {
					return returnList;
				}
				else
				{
					return defaultReturnList;
				}
			}

            return new ArrayList(); //Empty Arraylist
        }

        public IList GetXmlDescriptorFile()
        {
            FileToDownloadBean file = new FileToDownloadBean();
            file.LocalPath = Path.Combine(LocalPath, FileName);
            file.ServerPath = ServerURL + FileName;
            file.Size = XMLFileSize;
            file.CRC = XMLSHA256;
            ArrayList xmlList = new ArrayList();
            xmlList.Add(file);
            return xmlList;
        }

        /// <summary>
        /// load update detector
        /// </summary>
        public void LoadUpdateDetector(bool isFromInstallationProcess = false)
        {
            if (detector == null)
            {
                detector = new UpdateDetector(this);
            }

            Detector.LoadCoreqDependency(isFromInstallationProcess);
        }

        /// <summary>
        /// load update coreqs(used when package processor is null)
        /// </summary>
        public void LoadUpdateCoreqs()
        {
            if (detector == null)
            {
                detector = new UpdateDetector(this);
            }

            Detector.LoadCoreqs();
        }

        public IList GetInstallerFiles()
        {
            return GetFiles(Package.Files.Installers);
        }

        public FileToDownloadBean[] GetExternalFiles()
        {
            FileList files = MergeExtrasImagesAndExternal(Package.ExtrasImages, Package.Files.Externals);
            return (FileToDownloadBean[])new ArrayList(GetFiles(files)).ToArray(typeof(FileToDownloadBean));
        }

        private FileList MergeExtrasImagesAndExternal(ExtrasImagesElement extras, FileList external)
        {
            if (extras != null && external == null)
            {
                external = new FileList(FileListType.OTHER);
            }

            if (extras == null && external == null)
            {
                return null;
            }
            if (extras == null && external != null)
            {
                return external;
            }


            FileList FinalList = new FileList(FileListType.OTHER);

            ArrayList tempList = new ArrayList();

            FinalList.Default = extras.Default;

            for (int i = 0; i < ((ElementList)external).Count; i++)
            {
                tempList.Add(external[i]);
            }


            foreach (FileElement fEle in extras.ImageFiles)
            {
                tempList.Add(fEle);
            }

            for (int j = 0; j < tempList.Count; j++)
            {
                FinalList[j] = (FileElement)tempList[j];
            }

            return FinalList;
        }
        /// <summary>
        /// Gets readme file list for enabling launch the readme file.
        /// </summary>
        /// <returns>readmefile list</returns>
        public IList GetReadmeFiles()
        {
            return GetFiles(Package.Files.Readmes);
        }
        /// <summary>
        /// Gets License file list for enabling launch the readme file.
        /// </summary>
        /// <returns>license file list</returns>
        public IList GetLicenseFiles()
        {
            return GetFiles(Package.Files.Licenses);
        }

        public IList GetAppIcon()
        {
            return GetFiles(Package.Files.AppIcons);
        }
        /// <summary>
        /// Creates a new instance of the class that is a copy of the instance
        /// </summary>
        /// <returns></returns>
        public Update CloneUpdate()
        {
            return (Update)MemberwiseClone();
        }
        /// <summary>
        /// Get GUR detected version
        /// </summary>
        /// <returns>version string</returns>
        public String GetDetectVersion()
        {
            String detectVersion = string.Empty;
            try
            {
                GUR2 gur = GUR2.CreateGur(this, false);
                if (gur != null)
                {
                    bool hasRebootPending = false;
                    String installedVersion = gur.GetInstalledVersion(ref hasRebootPending);

                    if ((Package != null) && (Package.DetectVersion != null) &&
                        (Package.DetectVersion.Type == DetectVersionType.FILE))
                    {
                        if (Package.DetectVersion.DetectFileVersion != null &&
                            Package.DetectVersion.DetectFileVersion.Length > 0 &&
                            Package.DetectVersion.DetectFileVersion[0] != null)
                        {
                            String filePath =
                                Package.DetectVersion.DetectFileVersion[0].FilePath;
                            if (!string.IsNullOrEmpty(filePath) &&
                                !filePath.ToLower().EndsWith("explorer.exe"))
                            {
                                detectVersion = installedVersion;
                            }
                        }
                    }
                    else if (installedVersion != "")
                    {
                        detectVersion = installedVersion;
                    }
                }
            }
            catch (Exception)
            {
                //  Error while GetInstalledVersion.
            }

            return detectVersion;
        }
        /// <summary>
        /// Get string representation of the object.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder strBld = new StringBuilder();
            strBld.Append(FileName + System.Environment.NewLine);
            strBld.Append(Id.ToString() + System.Environment.NewLine);
            strBld.Append(LicenseAvailable.ToString() + System.Environment.NewLine);
            strBld.Append(LocalPath + System.Environment.NewLine);
            strBld.Append(ServerURL + System.Environment.NewLine);
            strBld.Append(ServerURL + System.Environment.NewLine);
            strBld.Append(Status.ToString() + System.Environment.NewLine);
            strBld.Append(Title + System.Environment.NewLine);
            return strBld.ToString();
        }

		/// <summary>
        /// This method will substitute the current directory for a path.
        /// </summary>
        /// <param name="path"></param>
        /// <returns>The path with the current directory will be returned.</returns>
        public static string Substitute(string path)
        {
            path = path.Trim();
            if (path.IndexOf('%') > -1)
            {
                StringBuilder strBld = new StringBuilder();
                String[] subDir = path.Split('\\');
                int lastBackSlash;
                for (int pathCounter = 0; pathCounter < subDir.Length; pathCounter++)
                {
                    if (subDir[pathCounter].IndexOf('%') > -1)
                    {
                        string sub =
                            subDir[pathCounter].ToUpper();
                        string newPath = "";
                        switch (sub)
                        {
                            //  Special System Folders, built in with .Net 2
                            //  http://msdn.microsoft.com/en-us/library/system.environment.specialfolder(VS.80).aspx
                            case "%DESKTOP%":
                                try
                                {
                                    newPath = System.Environment.GetFolderPath(
                                            System.Environment.SpecialFolder.Desktop);
                                }
                                catch (Exception){}
                                break;
                            case "%MYDOCUMENTS%":
                                try
                                {
                                    newPath = System.Environment.GetFolderPath(
                                            System.Environment.SpecialFolder.Personal);
                                }
                                catch (Exception){}
                                break;
                            case "%PROGRAMS%":
                                try
                                {
                                    newPath = System.Environment.GetFolderPath(
                                            System.Environment.SpecialFolder.Programs);
                                }
                                catch (Exception){}
                                break;
                            case "%PROGRAMFILES%": // Now we need special case for 32bit OS with system Env defined WOW64
                                try
                                {
                                    if (System.Environment.Is64BitProcess)
                                    {
                                        newPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
                                    }
                                    else
                                    {
                                        newPath = System.Environment.GetEnvironmentVariable("PROGRAMFILES");
                                    }
                                }
                                catch (Exception){}
                                break;
                            case "%STARTUP%":
                                try
                                {
                                    newPath = System.Environment.GetFolderPath(
                                        System.Environment.SpecialFolder.Startup);
                                }
                                catch (Exception){}
                                break;
                            case "%TEMP%":
                                try
                                {
                                    newPath = Path.GetTempPath();
                                }
                                catch (Exception){}                              
                                break;
                            case "%WINDOWS%":
                                try
                                {
                                    newPath = System.Environment.GetEnvironmentVariable("windir");
                                }
                                catch (Exception){}
                                break;
                            case "%SYSTEM%":
                                try
                                {
                                    newPath = System.Environment.GetFolderPath(
                                        System.Environment.SpecialFolder.System);
                                }
                                catch (Exception){}
                                break;
                            case "%ALLUSERS%":
                                System.Environment.SpecialFolder special =
                                    System.Environment.SpecialFolder.CommonApplicationData;
                                try
                                {
                                    newPath = System.Environment.GetFolderPath(special);
                                }
                                catch (Exception){}
                                break;
                            case "%IBMTOOLS%":
                                newPath = @"C:\IBMTOOLS";
                                break;
                            //  PACKAGEPATH is a reseved word having custom meaning
                            //  Replacement value is current working directory.
                            case "%PACKAGEPATH%":
                                newPath = System.Environment.CurrentDirectory;
                                break;
                            /*  For support of backward compatibility - replace the variable with packagebean folder */
                            case "%SWDISTAPP%":
                                newPath = EnvironmentManager.InstallDirectory;
                                break;
							case "%MTM%":
								newPath = EnvironmentManager.Instance.MTM;
								break;
							default:
                                newPath = subDir[pathCounter];
                                break;
                        }
                        subDir[pathCounter] = newPath.ToUpper();
                    }
                    strBld.Append(subDir[pathCounter]);
                    strBld.Append(@"\");
                }
                //  remove trailing \ on path
                lastBackSlash = strBld.Length - 1;
                strBld.Remove(lastBackSlash, 1);

                /*  Replace \SYSWOW64 with \System32 */
                if (strBld.ToString().IndexOf(@"\SYSWOW64") > -1)
                {
                    strBld.Replace(@"\SYSWOW64", @"\System32");
                }

                return strBld.ToString();
            }
            return path;
        }
    }
}
