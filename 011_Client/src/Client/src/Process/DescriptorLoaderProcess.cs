/*
 * Loads each requested update's XML descriptor from its local folder, checks its digital signature
 * and SHA-256 hash, parses it into a new Update, and decides where its installers will come from.
 * PreProcess takes the request list from the session. Start walks that list and fills a response
 * list, the shared database and the update history. PostProcess publishes the response list to the
 * session and clears the static connector flag on UNCAuthenticator, so the three calls must run in
 * that order. Folders holding descriptors with untrusted signatures are collected during the loop
 * and deleted only after it ends. Progress is derived from how many updates the loop has reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Evritra.CertificateValidation;
using Newtonsoft.Json;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Sdk.Event;
using Tvsu.UNC_Authenticator;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.FileDownloader;
using Telrevex.Helpcenter.LocalRepository;
using Telrevex.UNC_Authenticator;
using Telrevex.UNCObject;
using Telrevex.Util;
using Telrevex.Util.Log;
using Telrevex.XmlPackageProcessor;

namespace Tvsu.Engine.Process
{
    public class DescriptorLoaderProcess : AbstractProcess
    {
        /// <summary>
        /// Set by Cancel; Start reads it only at the top of each iteration, so an update already
        /// being processed still runs to its end before the cancel exception is thrown.
        /// </summary>
        private bool cancel = false;
        private IList updatesList;
        private IList updatesResponse;

        /// <summary>
        /// Counts updates the loop has entered, including ones later skipped or failed, so progress
        /// can reach 100 even when few updates pass.
        /// </summary>
        private int updateLoad = 0;

        private TvsuLogger tvsuLogger = TvsuLogger.Instance;
        private string groupProcessName = "DownloaderGroup";
        private string ProcessName = "DescriptorLoaderProcess";
        private const string HTTPS = "HTTPS://";
        /// <summary>
        /// Optional callback that receives the ServerURL of each non-HTTP update before its
        /// installers are checked; it stays null with the parameterless constructor.
        /// </summary>
        private searchingFolderDelegate sfolderDelegate;

        public DescriptorLoaderProcess()
        {

        }
        public DescriptorLoaderProcess(searchingFolderDelegate sfDelegate)
        {
            this.sfolderDelegate = sfDelegate;
        }

        public override IEvent progress
        {
            get
            {
                CommonProcessEvent e = new CommonProcessEvent();
                e.GroupProcessName = GroupProcessName;
                e.ProcessName = this.processName;
                if (this.updatesList != null && this.updateLoad != 0)
                {
                    // Integer percentage: with 3 of 8 updates reached this gives 300 / 8 = 37. The
                    // divisor cannot be zero here, because updateLoad only grows inside the loop
                    // over this same list.
                    e.Progress = (this.updateLoad * 100) / this.updatesList.Count;
                }
                else
                {
                    e.Progress = 0;
                }

                return e;
            }
        }

        public override string GroupProcessName
        {
            get { return groupProcessName; }
        }

        public override string processName
        {
            get { return ProcessName; }
        }

        public override void PreProcess()
        {
            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(Tvsu.Util.UpdateSubPhase.ParsingPackagesDescriptionFiles);

            // Start iterates this list, so PreProcess must run first; a null list would make the
            // foreach in Start throw.
            this.updatesList = this.session.UpdateRequest;
        }

        public override void PostProcess()
        {
            // Only updates that passed every check in Start are handed on as the response.
            this.session.UpdateResponse = this.updatesResponse;
            // Resets the static flag that Start's installer checks read, leaving it false after
            // this stage.
            UNCAuthenticator.ConnectFromConnector = false;
        }

        private void SendMetricsNotValidatedXMLCrc(Update updt, string crcCompare, string actualCrc)
        {
            // Reports a descriptor hash mismatch to metrics, with the package name resolved from
            // the failed-CRC record kept for this descriptor's path.
            string packageName = EnvironmentUtilities.GetFailedCrcPackageName(updt.LocalPath + "\\" + updt.FileName);
            string message = "Compared XML CRC " + crcCompare + " with " + actualCrc + " and they do not match.";
            MetricCollectionSub.NotValidatedCRC("Success", "XML CRC's do not match", crcCompare, actualCrc, packageName, message, "");
        }

        public override void Start()
        {
            Update updt = new Update();
            var dataBase = DataBase.Instance;
            // The database is emptied first so that after the loop it holds only the updates
            // accepted in this run.
            dataBase.CleanDatabase();
            this.updatesResponse = new ArrayList();
            String instInfPath = String.Empty;
            // Holds folders whose descriptors failed the signature check; they are removed
            // recursively only after every update has been handled.
            List<string> invalidFolders = new List<string>();
            foreach (Update update in this.updatesList)
            {
                if (this.cancel)
                {
                    this.tvsuLogger.Logger.Log(Level.INFO, "The user was cancel the operation");
                    throw new UserCancelException("The user was cancel the operation");
                }
                this.updateLoad++;
                string filePath = "";
                FileStream fileStream = null;
                StreamReader streamReader = null;
                // Reports a descriptor previously recorded as failing its CRC; this does not skip
                // the update, which is still checked below.
                if (EnvironmentUtilities.IsCrcFailedFile(update.LocalPath+"\\"+update.FileName))
                {
                    SendMetricsNotValidatedXMLCrc(update, update.XMLSHA256, EnvironmentUtilities.GetFailedComputedCrc(update.LocalPath + "\\" + update.FileName));
                }
                try
                {
                    // LocalPath is joined to FileName with no separator, so it must already end in
                    // one; a missing file throws, and the catch below logs it and moves to the
                    // next update.
                    filePath = update.LocalPath + update.FileName;
                    if (!File.Exists(filePath))
                    {
                        throw new Exception("Failed to validate update XML2 file because the file does not exist.");
                    }
                    fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    streamReader = new StreamReader(fileStream, Encoding.UTF8);
                    string xmlFileContent = streamReader.ReadToEnd();
                    XMLFileValidator xmlFileValidator = new XMLFileValidator();
                    // A null XmlResolver keeps external references in the document from being
                    // fetched, and PreserveWhitespace keeps the text exactly as read, which the
                    // signature check over the document depends on.
                    XmlDocument xDoc = new XmlDocument
                    {
                        PreserveWhitespace = true,
                        XmlResolver = null
                    };
                    xDoc.LoadXml(xmlFileContent);
                    TrustStatus trustStatus = xmlFileValidator.GetTrustStatus(xDoc);
                    // The signature is enforced only when the environment's PackageSignature
                    // setting is on; otherwise the trust status is ignored.
                    if (EnvironmentManager.Instance.PackageSignature && trustStatus != TrustStatus.Trusted)
                    {
                        tvsuLogger.Logger.Log(Level.WARN, string.Format("Trust Status: {0}. Fail to validate {1}. Cannot process package because the xml file digital signature is invalid", trustStatus, filePath));
                        invalidFolders.Add(update.LocalPath);
                        if (streamReader != null)
                        {
                            streamReader.Close();
                        }
                        if (fileStream != null)
                        {
                            fileStream.Close();
                        }
                        continue;
                    }
                    // ReadToEnd left the stream at its end, so it is rewound to hash the same
                    // bytes that were just parsed.
                    fileStream.Position = 0;
                    // The hash is checked only when the request carries an expected SHA-256; the
                    // comparison ignores case, so upper- and lower-case hex both match.
                    if (update.XMLSHA256 != null)
                    {
                        string actualXMLSHA256 = CrcGenerator.GetSHA256Hash(fileStream);
                        if (!actualXMLSHA256.Equals(update.XMLSHA256, StringComparison.OrdinalIgnoreCase))
                        {
                            if (fileStream != null)
                            {
                                SendMetricsNotValidatedXMLCrc(update, update.XMLSHA256, actualXMLSHA256);
                                fileStream.Close();
                            }
                            throw new Exception("Failed to validate update XML2 file due to an incorrect hash value.");
                        }
                    }
                    // The Update is parsed from the still-open stream, so both streams are closed
                    // only after this; the request's routing fields are then copied onto the
                    // parsed result.
                    updt = new Update(filePath, (Stream)fileStream);
                    streamReader.Close();
                    fileStream.Close();
                    updt.LocalPath = update.LocalPath;
                    updt.ServerURL = update.ServerURL;
                    updt.RepositoryLocation = update.RepositoryLocation;
                    updt.DisplayLicense = update.DisplayLicense;
                    updt.XMLSHA256 = update.XMLSHA256;
                    updt.Category = update.Category;
                    updt.Source = update.Source;
                    // File names are lowercased before the checksum check; an update whose
                    // external or installer files carry a 40-character checksum is skipped and
                    // never reaches the response.
                    if (updt.Package.Files != null)
                    {
                        this.RenameFiles(updt.Package.Files.Installers);
                        this.RenameFiles(updt.Package.Files.Licenses);
                        this.RenameFiles(updt.Package.Files.Readmes);
                        this.RenameFiles(updt.Package.Files.AppIcons);
                        this.RenameFiles(updt.Package.Files.Externals);
                        if (!this.checkFilesCrc(updt.GetExternalFiles(), updt) || !this.checkFilesCrc(updt.GetInstallerFiles(), updt))
                        {
                            continue;
                        }
                    }

                    // Upper-casing makes the prefix test case-insensitive, and it also matches
                    // HTTPS URLs.
                    if (updt.ServerURL.ToUpper().StartsWith("HTTP"))
                    {
                        updt.RepositoryType = RepositoryTypes.SUPPORTCENTER;
                    }
                    else
                    {
                        if (this.sfolderDelegate != null)
                        {
                            this.sfolderDelegate(updt.ServerURL);
                        }
                        // An OPTIONAL update from a non-HTTP source is marked LOCAL without
                        // checking that its installers exist.
                        if (updt.Package.Severity != null && updt.Package.Severity.Equals(SeverityType.OPTIONAL))
                        {
                            updt.RepositoryType = RepositoryTypes.LOCAL;
                        }
                        else
                        {
                            // Remains true when there are no installer files, which makes such an
                            // update LOCAL.
                            bool fileExists = true;
                            foreach (FileToDownloadBean fileRequired in updt.GetInstallerFiles())
                            {
                                string path = fileRequired.ServerPath;
                                if (UNCAuthenticator.ConnectFromConnector)
                                {
                                    // Keeps every segment but the last, giving the installer's
                                    // folder: \\srv\share\pkg\setup.exe splits into "", "", srv,
                                    // share, pkg, setup.exe, and the first five rebuild
                                    // \\srv\share\pkg\.
                                    string[] parts = path.Split(new char[] { System.IO.Path.DirectorySeparatorChar });
                                    StringBuilder sb = new StringBuilder();
                                    for (var i = 0; i < parts.Length - 1; i++)
                                    {
                                        sb.Append(parts[i]);
                                        sb.Append(System.IO.Path.DirectorySeparatorChar);
                                    }
                                    var uncPath = sb.ToString();
                                    var uncServer = UNCAuthenticator.UNCConnector;
                                    // If the connector cannot reach the folder, direct UNC
                                    // authentication is tried on the same path.
                                    uncServer.DoEvent(UNCAction.UNC_CONNECT, uncPath);
                                    if (!((GeneralStatus)uncServer.Current).IsSuccess)
                                    {
                                        tvsuLogger.Logger.Log(Level.WARN, $"Can not connect to share folder via UNCServer {uncPath}, try to use UNC.");
                                        ((IUncAuthenticator)new TvsuUNCAuthenticator()).Connect(uncPath);
                                    }
                                }
                                else if (!Directory.Exists(System.IO.Path.GetDirectoryName(path)))
                                {
                                    this.tvsuLogger.Logger.Log(Level.WARN, "Can not open " + path + ", try to use UNC.");
                                    ((IUncAuthenticator)new TvsuUNCAuthenticator()).Connect(System.IO.Path.GetDirectoryName(path));
                                }

                                // With the connector, existence is decided by its writable check:
                                // success moves to the next installer, while the first failure
                                // ends the loop with fileExists false.
                                if (UNCAuthenticator.ConnectFromConnector)
                                {
                                    var uncServer = UNCAuthenticator.UNCConnector;
                                    uncServer.DoEvent(UNCAction.UNC_ISWRITABLE, path);
                                    fileExists = ((GeneralStatus)uncServer.Current).IsSuccess;
                                    tvsuLogger.Logger.Log(Level.WARN, $"Can not open {path} with UNCServer.");
                                    if (fileExists)
                                    {
                                        continue;
                                    }
                                    break;
                                }

                                // Without the connector, the first missing installer ends the loop
                                // and the update falls through to the PRELOAD check.
                                if (!File.Exists(path))
                                {
                                    fileExists = false;
                                    tvsuLogger.Logger.Log(Level.WARN, "Can not open " + path);
                                    break;
                                }
                            }

                            if (fileExists)
                            {
                                updt.RepositoryType = RepositoryTypes.LOCAL;
                            }
                            else
                            {
                                // With installers missing, the update can still pass as preloaded:
                                // the INF file is used for INF installs and the install command
                                // line otherwise.
                                InstallCommands installCommand = updt.GetInstallCommands;
                                if (installCommand != null)
                                {
                                    if (updt.Package.Install.Type == InstallType.INF)
                                    {
                                        instInfPath = installCommand.InfFile;
                                    }
                                    else
                                    {
                                        instInfPath = installCommand.InstallCommand;
                                    }
                                }


                                // A backslash-prefixed server path that is not reachable gets UNC
                                // authentication before it becomes the current directory.
                                if (updt.ServerURL.StartsWith(@"\") && !Directory.Exists(updt.ServerURL))
                                {
                                    ((IUncAuthenticator)new TvsuUNCAuthenticator()).Connect(updt.ServerURL);
                                }

                                // Changes the process-wide current directory so that relative
                                // names in the command line are resolved against ServerURL inside
                                // CmdFileExist.
                                System.Environment.CurrentDirectory = updt.ServerURL;
                                if (this.CmdFileExist(instInfPath))
                                {
                                    updt.RepositoryType = RepositoryTypes.PRELOAD;
                                }
                                else
                                {
                                    throw new Exception("Error validating the update with local path = " + updt.LocalPath + "  and file name = " + updt.FileName + ", the update is not LOCAL or PRELOAD.");
                                }
                            }
                        }

                    }

                    // Only updates that reach this point are returned, stored in the database and
                    // recorded in history.
                    updt.XMLFileSize = update.XMLFileSize;
                    this.updatesResponse.Add(updt);
                    dataBase.Add(updt);

                    UpdateHistoryManager updateHistoryManger = new Tvsu.UpdateHistory.UpdateHistoryManager();
                    updateHistoryManger.SaveUpdateHistory(updt, "NotApplicable", "");
                }
                catch (Exception ex)
                {
                    if (streamReader != null)
                    {
                        streamReader.Close();
                    }
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }

                    // A failure on one update is logged and the loop continues; only a
                    // ConnectionFailureException with this exact message is rethrown, which aborts
                    // Start.
                    this.tvsuLogger.Logger.Log(Level.WARN, "Getting the file " + ex.Message);
                    if (ex is ConnectionFailureException && ex.Message == "Unable to access local repository")
                    {
                        throw ex;
                    }
                }

            }
            // Deletion is recursive, and an exception here escapes Start.
            foreach (string folder in invalidFolders)
            {
                Directory.Delete(folder, true);
            }

        }

        /// <summary>
        /// Lowercases every name in the list that is not already lower case; the comparison is
        /// case-sensitive, so "Setup.EXE" becomes "setup.exe". A null list is only logged.
        /// </summary>
        private void RenameFiles(FileList list)
        {
            if (list != null)
            {
                foreach (FileElement file in list)
                {
                    if (String.Compare(file.Name, file.Name.ToLower(), false) != 0)
                    {
                        file.Name = file.Name.ToLower();
                        this.tvsuLogger.Info("Renaming the files: " + list.Type.ToString() + " successfully.");
                    }
                }
            }
            else
            {
                this.tvsuLogger.Info("The list is not exist.");
            }
        }

        /// <summary>
        /// Rejects the update as soon as any file's checksum is exactly 40 characters long, writing
        /// a history entry first; checksums of any other length pass.
        /// </summary>
        private bool checkFilesCrc(IList files, Update update)
        {
            foreach (FileToDownloadBean file in files)
            {
                if (file.CRC.Length == 40)
                {
                    UpdateHistoryManager updateHistoryManger = new UpdateHistoryManager();
                    updateHistoryManger.SaveUpdateHistory(update, "NotApplicable", "Cannot process package because the file CRC checksum is not SHA-256");
                    tvsuLogger.Logger.Log(Level.WARN, string.Format("Fail to validate {0}. Cannot process package because the file CRC checksum is not SHA-256", file.LocalPath));

                    return false;
                }
            }

            return true;
        }

        public override void Cancel()
        {
            this.cancel = true;
        }

        /// <summary>
        /// Splits on spaces and commas and returns true if the first token exists as is or with
        /// .exe, .com or .bat appended, or if any later token names an existing file. For "setup
        /// /s" it tries setup, setup.exe, setup.com and setup.bat, then /s. Relative names resolve
        /// against the current directory that Start sets, and an empty line yields one empty token,
        /// which does not exist, so the result is false.
        /// </summary>
        private bool CmdFileExist(string cmdLine)
        {
            char[] splitter = { ' ', ',' };
            string[] parameters = cmdLine.Split(splitter);
            string fileExe = String.Format("{0}.exe", parameters[0]);
            string fileCMD = String.Format("{0}.com", parameters[0]);
            string fileBat = String.Format("{0}.bat", parameters[0]);
            if (System.IO.File.Exists(parameters[0]) || System.IO.File.Exists(fileExe) || System.IO.File.Exists(fileCMD) || System.IO.File.Exists(fileBat))
            {
                return true;
            }
            else if (parameters.Length > 1)
            {
                for (int i = 1; i < parameters.Length; i++)
                {
                    if (System.IO.File.Exists(parameters[i]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
