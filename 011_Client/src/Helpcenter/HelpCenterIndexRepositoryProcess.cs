/*
 * Resolves a repository location, reads the package descriptors it holds for this machine, and
 * turns them into update entries on the session. The phases must run in the order PreProcess,
 * Start, PostProcess, as Main shows, because each phase relies on a field set by the one before.
 * PreProcess turns a %XMEDIA% or %ANYDRV% prefix into a real drive path and stores it in
 * shareName. Start connects to that share, over UNC unless it begins with HTTPS, and fills
 * descriptors. PostProcess maps each descriptor to an Update. Cancel only sets a flag, which
 * ThrowIfCancelled checks between steps.
 */
using System;
using System.Collections;
using System.IO;
using System.Management;
using System.Net;
using System.Threading;
using Tvsu.Beans;
using Tvsu.Egather;
using Tvsu.Environment;
using Tvsu.Sdk.Event;
using Tvsu.UNC_Authenticator;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.ConnectionSettings;
using Telrevex.Helpcenter;
using Telrevex.Helpcenter.LocalRepository;
using Telrevex.Helpcenter.LocalRepositoryIndexProcessor;
using Telrevex.Helpcenter.Quest;
using Telrevex.LocalRepositoryDatabase;
using Telrevex.UNC_Authenticator;
using Telrevex.Util;
using Telrevex.Util.Log;

namespace Tvsu.Engine.Process
{
	public class HelpCenterIndexRepositoryProcess : AbstractProcess
	{
		private static EnvironmentManager env = EnvironmentManager.Instance;

		private static TvsuLogger logger = TvsuLogger.Instance;

		/// <summary>
		/// Ends with a directory separator, so PostProcess can append a folder name to it directly.
		/// </summary>
		private static string TEMP_FOLDER = string.Concat(EnvironmentManager.GetAppDataFolder(), Path.Combine("session", "Repository"), Path.DirectorySeparatorChar);

		private IUncAuthenticator unc = new TvsuUNCAuthenticator();

		private string shareName;

		private Descriptor[] descriptors;

		private const string PROCESS_NAME = "HelpCenterIndexRepositoryProcess";

		private const string GROUP_PROCESS_NAME = "HelpCenterGroup";

		private const string DOUBLE_SLASH = "\\\\";

		private bool cancelled;

		/// <summary>
		/// Stays -1, like totalReps, when the parameterless constructor is used.
		/// </summary>
		private int indexRep = -1;

		private int totalReps = -1;

		private string strRepLocation;

		private searchingFolderDelegate sfolderDelegate;

		private bool bForDockFirmware;

		/// <summary>
		/// Passed to GetDescriptors in Start; SearchLocalRepository passes true for this argument
		/// whatever the field holds.
		/// </summary>
		private bool bIsNeedCmdFilter = true;

		/// <summary>
		/// A new event is built on each read, so progress, the current repository and the folder
		/// being searched are sampled at the moment it is read.
		/// </summary>
		public override IEvent progress => new SearchLocalProcessEvent
		{
			Progress = LocalRepositoryDatabaseManager.Progress(),
			ProcessName = processName,
			GroupProcessName = GroupProcessName,
			indexRep = indexRep,
			totalReps = totalReps,
			CurrentLocalRepository = strRepLocation,
			CurrentSearchingFolder = RepositoryFolderSearch.CurrentSearchingFolder
		};

		public HelpCenterIndexRepositoryProcess(int nIndex, int nTotal, string strLocation, searchingFolderDelegate sfDelegate, bool forDockFirmware = false, bool isNeedCmdFilter = true)
		{
			bForDockFirmware = forDockFirmware;
			bIsNeedCmdFilter = isNeedCmdFilter;
			indexRep = nIndex;
			totalReps = nTotal;
			strRepLocation = strLocation;
			sfolderDelegate = sfDelegate;
		}

		public HelpCenterIndexRepositoryProcess()
		{
		}

		/// <summary>
		/// Any failure inside the try, including the UserCancelException from the inner
		/// ThrowIfCancelled, reaches the caller as a LocalRepositoryDatabaseException.
		/// </summary>
		public override void PreProcess()
		{
			KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.SearchingForPackages);
			ThrowIfCancelled();
			try
			{
				LocalRepositoryDatabaseManager.Logger = logger.Logger;
				shareName = SearchLocalRepository(strRepLocation);
				logger.Logger.Log(Level.INFORMATION, "'Share name' to use: " + shareName);
				ThrowIfCancelled();
				if (sfolderDelegate != null)
				{
					// The delegate is invoked once with null and then stored in the static
					// RepositoryFolderSearch.sfolderDelegate.
					sfolderDelegate(null);
					RepositoryFolderSearch.sfolderDelegate = sfolderDelegate;
				}
			}
			catch (Exception ex)
			{
				logger.Logger.Log(Level.SEVERE, "It wasn't possible to get the local repository share name, throwing exception...");
				throw new LocalRepositoryDatabaseException(ex.Message, ex);
			}
			ThrowIfCancelled();
		}

		/// <summary>
		/// Returns the input unchanged when it has no prefix; otherwise it returns an upper-cased
		/// drive path. For example, "%xmedia%\Repo" becomes "%XMEDIA%\REPO", the sub-path "\REPO"
		/// and, on drive E:, "E:\REPO".
		/// </summary>
		protected string SearchLocalRepository(string strOriginalLocation)
		{
			string result = strOriginalLocation;
			string xmediaVariable = "%XMEDIA%";
			string anyDriveVariable = "%ANYDRV%";
			strOriginalLocation = strOriginalLocation.ToUpper();
			if (strOriginalLocation.StartsWith(xmediaVariable) || strOriginalLocation.StartsWith(anyDriveVariable))
			{
				string repositorySubPath = strOriginalLocation;
				string candidateLocation = null;
				repositorySubPath = repositorySubPath.Replace(xmediaVariable, "");
				repositorySubPath = repositorySubPath.Replace(anyDriveVariable, "");
				// True only for %ANYDRV%, which tries every listed drive; %XMEDIA% tries only
				// eligible ones.
				bool searchAllDrives = strOriginalLocation.StartsWith(anyDriveVariable);
				if (!searchAllDrives)
				{
					logger.Logger.Log(Level.INFORMATION, "The XMEDIA systrem variables is used, the application will start searching the local repository from all removable drives.");
				}
				else
				{
					logger.Logger.Log(Level.INFORMATION, "The ANYDRV systrem variables is used, the application will start searching the local repository from all drives.");
				}
				bool found = false;
				int wmiRetryCount = 0;
				while (true)
				{
					try
					{
						// Win32_LogicalDisk drive types 2, 3 and 5 are removable, local fixed and
						// compact disc drives.
						ManagementObjectCollection managementObjectCollection = new ManagementObjectSearcher(new SelectQuery("SELECT * FROM Win32_LogicalDisk WHERE DriveType = 2 OR DriveType=3 OR DriveType=5")).Get();
						foreach (ManagementObject logicalDisk in managementObjectCollection)
						{
							string driveId = logicalDisk["DeviceID"].ToString().Trim();
							if (driveId.Length == 0)
							{
								continue;
							}
							bool isEligibleDrive = false;
							// A fixed disk is eligible only if the chain from logical disk to
							// partition to physical disk reaches a USB or 1394 interface;
							// removable and CD drives are always eligible.
							if (logicalDisk["DriveType"].ToString() == "3")
							{
								foreach (ManagementObject partition in new ManagementObjectSearcher(string.Format("ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{0}'}} WHERE AssocClass = Win32_LogicalDiskToPartition", logicalDisk["DeviceID"])).Get())
								{
									foreach (ManagementObject diskDrive in new ManagementObjectSearcher(string.Format("ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition", partition["DeviceID"])).Get())
									{
										if (diskDrive["InterfaceType"].ToString().ToUpper() == "USB" || diskDrive["InterfaceType"].ToString().ToUpper() == "1394")
										{
											isEligibleDrive = true;
											break;
										}
									}
									if (isEligibleDrive)
									{
										break;
									}
								}
							}
							else
							{
								isEligibleDrive = true;
							}
							try
							{
								// The first drive whose path gives at least one validated
								// descriptor wins. An exception on one drive is swallowed, so the
								// search moves on to the next drive.
								if (searchAllDrives || isEligibleDrive)
								{
									candidateLocation = driveId + repositorySubPath;
									if (LocalRepositoryDatabaseManager.GetDescriptors(candidateLocation, null, null, null, null, bValidateLocalRepository: true, bForDockFirmware, isNeedCmdFilter: true).Length != 0)
									{
										found = true;
										break;
									}
								}
							}
							catch (Exception)
							{
							}
						}
					}
					catch (ManagementException ex)
					{
						// On a WMI failure the service is restarted once and the whole enumeration
						// runs again; a second failure is rethrown.
						if (wmiRetryCount < 1)
						{
							wmiRetryCount++;
							Tools.RestartWMIService();
							continue;
						}
						throw ex;
					}
					// Leaves the retry loop after one full enumeration, whether or not a
					// repository was found.
					break;
				}
				if (found)
				{
					result = candidateLocation;
				}
				else
				{
					// The wording follows the prefix: %XMEDIA% reports removable disks, %ANYDRV%
					// reports all local disks.
					string message = ((!strOriginalLocation.StartsWith(xmediaVariable)) ? "All local disks " : "All removable disks ");
					message += "didn't have the valid local repository,  an exception is going to be thrown";
					logger.Logger.Log(Level.SEVERE, message);
					throw new LocalRepositoryDatabaseException(message);
				}
			}
			return result;
		}

		/// <summary>
		/// With no descriptors the session gets an empty list, and its sources and state are left
		/// as they were.
		/// </summary>
		public override void PostProcess()
		{
			ThrowIfCancelled();
			ArrayList arrayList = new ArrayList();
			if (descriptors == null || descriptors.Length == 0)
			{
				session.UpdateResponse = arrayList;
				return;
			}
			for (int i = 0; i < descriptors.Length; i++)
			{
				ThrowIfCancelled();
				Tvsu.Beans.Update update = new Tvsu.Beans.Update();
				Descriptor descriptor = descriptors[i];
				try
				{
					descriptor.Url = descriptor.Url.Replace('\\', Path.DirectorySeparatorChar);
					// Drops one trailing slash so it can be joined with a Url that starts with a
					// separator.
					string shareRoot = ((!shareName.EndsWith("\\") && !shareName.EndsWith("/")) ? shareName : shareName.Substring(0, shareName.Length - 1));
					if (!string.IsNullOrWhiteSpace(descriptor.ServerUrl))
					{
						update.ServerURL = descriptor.ServerUrl;
					}
					else
					{
						// For shareName "E:\REPO\" and Url "\pkg1\pkg1.xml", ServerURL becomes
						// "E:\REPO\pkg1\".
						update.ServerURL = shareRoot + descriptor.Url.Substring(0, descriptor.Url.LastIndexOf(Path.DirectorySeparatorChar) + 1);
					}
					update.FileName = descriptor.FileName;
					update.RepositoryLocation = strRepLocation;
					update.Source = strRepLocation;
					string[] urlParts = descriptor.Url.Split(Path.DirectorySeparatorChar);
					int partCount = urlParts.Length;
					// In that example the Url splits into "", "pkg1" and "pkg1.xml", so the local
					// path is TEMP_FOLDER + "pkg1\". A Url with no separator makes index -1 fail
					// here, and the descriptor is logged and skipped.
					update.LocalPath = TEMP_FOLDER + urlParts[partCount - 2] + Path.DirectorySeparatorChar;
					logger.Logger.Log(Level.VERBOSE, "Update info-> Url:" + update.ServerURL + ", File name: " + update.FileName + " ,Local path: " + update.LocalPath);
					if (StringUtilities.Compare("NotDisplay", descriptor.DisplayLicense, ignoreCase: true))
					{
						update.DisplayLicense = false;
					}
					arrayList.Add(update);
				}
				catch (Exception ex)
				{
					// A descriptor that fails is left out, and the rest are still processed.
					logger.Logger.Log(Level.SEVERE, ex.Message.ToString());
				}
			}
			ThrowIfCancelled();
			session.UpdateResponse = arrayList;
			session.Sources.Add(strRepLocation);
			session.SessionState = Session.State.CANDIDATE;
		}

		public override void Start()
		{
			ThrowIfCancelled();
			_Start();
			ThrowIfCancelled();
		}

		/// <summary>
		/// Needs shareName from PreProcess; an empty or whitespace value is rejected as a
		/// connection failure.
		/// </summary>
		private void _Start()
		{
			bool isHttpsRepository = false;
			try
			{
				if (shareName.Trim() != string.Empty)
				{
					ThrowIfCancelled();
					string machineType;
					if (shareName.ToUpper().StartsWith("HTTPS"))
					{
						string manufacturer = global::Evritra.VantageService.Utilities.DeviceInformation.Device.Smbios.Manufacturer;
						// Outside dock firmware, an HTTPS repository needs the SMBIOS manufacturer
						// to contain the expected vendor string.
						if (!bForDockFirmware && !manufacturer.ToLowerInvariant().Contains("evritra"))
						{
							throw new CatalogNotFoundException("Non-Evritra PC is detected: " + manufacturer);
						}
						isHttpsRepository = true;
					}
					if (!isHttpsRepository)
					{
						unc.Connect(shareName);
					}
					// This thread is not joined, so LaunchEgather runs alongside the descriptor
					// lookup.
					Thread thread = new Thread(LaunchEgather);
					ThrowIfCancelled();
					thread.Name = "Tvsu.Engine.Process.HelpCenterIndexRepositoryProcess._Start()";
					thread.Start();
					ThrowIfCancelled();
					if (isHttpsRepository)
					{
						LocalRepositoryDatabaseManager.SetHttpsFileDownloaderHelloSetting(env.HTTPSPackageBlockSize, env.HTTPSPackageRetryLimit, env.HTTPSPackageRetryWaitTime, new Tvsu.ConnectionSettings.ConnectionSettings());
					}
					LocalRepositoryDatabaseManager.Logger = logger.Logger;
					machineType = env.MTM;
					if (!bForDockFirmware)
					{
						// Outside dock firmware, a model string of length 4 or at least 6 is cut
						// to its first 4 characters, for example "20XWCTO1WW" becomes "20XW"; a
						// string of length 5 or shorter than 4 is used whole.
						if (env.MTM.Length >= 4 && env.MTM.Length != 5)
						{
							machineType = env.MTM.Substring(0, 4);
						}
					}
					else
					{
						machineType = env.DockMachineType;
					}
					descriptors = LocalRepositoryDatabaseManager.GetDescriptors(shareName, machineType, env.QOS, env.QOSLang, "", bForDockFirmware, bIsNeedCmdFilter);
					ThrowIfCancelled();
				}
				else
				{
					throw new ConnectionFailureException("An empty string was provided for the repository location, it is not possible to connect to such share");
				}
			}
			catch (DirectoryNotFoundException ex)
			{
				throw new LocalRepositoryDatabaseException(ex.Message);
			}
			catch (WebException ex3)
			{
				if (!Tools.IsNetworkAvailable())
				{
					throw ex3;
				}
				throw new LocalRepositoryDatabaseException(ex3.Message);
			}
			catch (Exception ex4)
			{
				// Any other failure becomes a WebException when the network is down, and a
				// DownloadException becomes a repository error.
				if (!Tools.IsNetworkAvailable())
				{
					throw new WebException(ex4.Message);
				}
				if (ex4 is Telrevex.FileDownloader.DownloadException)
				{
					throw new LocalRepositoryDatabaseException(ex4.Message);
				}
				logger.Logger.Log(Level.SEVERE, "An enception ocurred while getting the candidate updates list from the local repository");
				throw ex4;
			}
			finally
			{
				// Runs for every non-HTTPS attempt, including one that failed before Connect was
				// reached.
				if (!isHttpsRepository)
				{
					unc.Disconnect();
				}
			}
		}

		public override string processName => "HelpCenterIndexRepositoryProcess";

		public override string GroupProcessName => "HelpCenterGroup";

		private void LaunchEgather()
		{
			logger.Logger.Log(Level.INFORMATION, "Launching Egather");
			try
			{
				// The property is read only for the side effect of reading it; errors are logged
				// so the background thread does not end with an unhandled exception.
				_ = EgatherManager.Egather;
			}
			catch (Exception ex)
			{
				logger.Logger.Log(Level.SEVERE, "HelpCenterIndexRepositoryProcess: Launching Egather in LaunchEgather, ex:" + ex.Message);
			}
		}

		public override void Cancel()
		{
			cancelled = true;
		}

		/// <summary>
		/// Called between steps, so cancellation takes effect at the next check rather than at
		/// once.
		/// </summary>
		private void ThrowIfCancelled()
		{
			if (cancelled)
			{
				throw new UserCancelException("HelpCenter Index Repository Process cancelled.");
			}
		}

		/// <summary>
		/// Runs the three phases in their required order on a new session, then waits for a line of
		/// console input.
		/// </summary>
		public static void Main()
		{
			HelpCenterIndexRepositoryProcess helpCenterIndexRepositoryProcess = new HelpCenterIndexRepositoryProcess();
			helpCenterIndexRepositoryProcess.session = new Session();
			helpCenterIndexRepositoryProcess.PreProcess();
			helpCenterIndexRepositoryProcess.Start();
			helpCenterIndexRepositoryProcess.PostProcess();
			System.Console.ReadLine();
		}
	}
}
