/*
 * Copies one update file from a repository path into the file's temp path in fixed-size blocks, or
 * hands the copy to the UNC connector when the repository is a `\\` share that the connector can
 * query. StartDownload picks the path. Both paths first check the local cached copy against its
 * CRC, and a valid copy is not copied again. Progress goes to the delegate as byte counts: the
 * bytes already present first, then one call per block. The `cancel` field is shared between
 * Cancel and the running loop, and the loop polls it through IsCancel between steps.
 */
using System;
using System.IO;
using Telrevex.FileDownloader;
using Telrevex.UNC_Authenticator;
using Tvsu.Environment;
using Tvsu.Util;
using Telrevex.Util;
using DOWNLOADING_STATES = Tvsu.FileDownloader.NetWorkDownloadBase.DOWNLOADING_STATES;

namespace Tvsu.FileDownloader
{
	/// <summary>
	/// The class is being used to manage downloading a file from a network, then saving the file in a local cache 
	/// according to Local Repository Cache Architecture SCR 3.3  section 4.4.2.1
	/// </summary>
	public class LocalDownload: IFileDownloadBase
    {
        /// <summary>
        /// Shared environment settings; Init reads LocalRepositoryBlockSize from it to override the
        /// block size.
        /// </summary>
        static protected EnvironmentManager em = EnvironmentManager.Instance;
        /// <summary>
        /// Static, so every constructor call replaces the authenticator for all instances; when it
        /// is null, Init skips connecting to a repository it cannot see.
        /// </summary>
        static IUncAuthenticator unc = null;

        /// <summary>
        /// Reset to false at the start of each download and polled by IsCancel; UNCDownload passes
        /// it by ref so the connector sees a later Cancel.
        /// </summary>
        private bool cancel;
		/// <summary>
		/// DOWNLOADING only while a download method runs, IDLE otherwise; Cancel acts only in the
		/// DOWNLOADING state.
		/// </summary>
		private DOWNLOADING_STATES downloadingstates;

		private Tvsu.Util.Log.TvsuLogger logger = Tvsu.Util.Log.TvsuLogger.Instance;
		public Tvsu.Util.Log.TvsuLogger Logger
		{
			get { return logger; }
			set { logger = value; }
		}
        
        /// <summary>
        /// Bytes requested per ReadBytes call; Init replaces the 8192 default only with a positive
        /// configured value.
        /// </summary>
        private int blockSize = 8192;
		/// <summary>
		/// the property of the block size
		/// </summary>
		public int BlockSize
		{
			get { return blockSize; }
			set { blockSize = value; }
		}

        /// <summary>
        /// The handler may be null, in which case no repository connection is attempted.
        /// </summary>
        public LocalDownload(IUncAuthenticator uncHandler)
		{
			downloadingstates = DOWNLOADING_STATES.IDLE;
            unc = uncHandler;
        }
        /// <summary>
        /// When this method is call the cancel flags is set to true, 
        /// and the download loop is exit. 
        /// </summary>
		public void Cancel()
		{
			// A Cancel while idle is ignored, and each download clears the flag anyway; a running
			// copy notices it at its next IsCancel check, returns with status Cancel and leaves
			// the temp file partly written.
			if(downloadingstates == DOWNLOADING_STATES.DOWNLOADING)
			{
				cancel = true;
			}
		}
        /// <summary>
        /// First the correst paht for the file to be download is build.
        /// According to the Local Repository Cache Architecture SCR 3.3  section 4.4.2.1
        /// </summary>
        /// <param name="fileinfo"></param>
        /// <param name="Downdelegate"></param>
		private void Init(FileDownloadInfo fileInfo, downloadingDelegate downDelegate)
		{
			try
			{
                // A valid cached copy makes Init return without error; GeneralDownload repeats
                // this check to catch that case.
                if (IsAlreadyDownload(fileInfo))
                    return;

                // Repository is the parent of the file's folder, e.g. ServerPath
                // `\\srv\repo\pkg\a.exe` gives `\\srv\repo\pkg`, then `\\srv\repo`; a non-empty
                // RepositoryLocation replaces it.
                String repository = Path.GetDirectoryName(fileInfo.Bean.ServerPath);
                repository = Path.GetDirectoryName(repository);
                if (fileInfo.Bean.RepositoryLocation != string.Empty) repository = fileInfo.Bean.RepositoryLocation;           
                // A connection is made only when the directory is not visible; any earlier session
                // is disconnected first.
                if (!Directory.Exists(repository))
                {
                    try
                    {
                        if (unc != null)
                        {
                            unc.Disconnect();
                            logger.Info("Starting to connect to: " + repository);
                            unc.Connect(repository);//uncauthentication tool
                        }
                    }
                    catch (Exception)
                    {
                        logger.Info("Failed to connect to Repository: " + repository);
                        // NotFoundAlready is set before throwing so the caller's catch keeps this
                        // status instead of Failed, and the delegate is told the current size.
                        fileInfo.DlStatus = FileDownloadStatus.NotFoundAlready;
                        if (downDelegate != null && !cancel)
                            downDelegate(fileInfo.DownloadSize);
                        throw new ConnectException("Failed to connect to Local Repository.");
                    }
                }

				// A missing source file is reported the same way as a failed connection:
				// NotFoundAlready, a progress call, then an exception.
				if (!File.Exists(fileInfo.Bean.ServerPath))
				{
					fileInfo.DlStatus = FileDownloadStatus.NotFoundAlready;					
					if (downDelegate != null && !cancel)
						downDelegate((long) fileInfo.DownloadSize);
                    logger.Info("Failed to find the file from server: " + fileInfo.Bean.ServerPath);
                    throw new Exception("the file does not exist int the server path");
				}

				// Paired with the End call in GeneralDownload's finally block, which runs on every
				// exit.
				fileInfo.Begin();


				if (IsCancel(fileInfo))
				{
					return;
				}
                //make the block size adjustable
                if (!String.IsNullOrEmpty(em.LocalRepositoryBlockSize))
                {
                    // A non-numeric setting throws a FormatException here; the catch below logs it
                    // and rethrows, so the download fails. Zero or negative leaves BlockSize
                    // unchanged.
                    int temp = int.Parse(em.LocalRepositoryBlockSize);
                    if (temp > 0)
                    {
                        BlockSize = temp;
                    }
                }
			}
			catch(Exception e)
			{
				// Only logs and rethrows; the calling download method sets the final status.
				logger.Info("some error were found in LocalDownload.Init function", e);
				throw e;
			}
		}
        /// <summary>
        /// This function checks if the download was cancel.
        /// </summary>
        /// <param name="fileinfo"></param>
        /// <returns></returns>
		private bool IsCancel(FileDownloadInfo fileInfo)
		{
			
			// Besides answering, this marks the file as cancelled whenever it returns true.
			if(cancel)
			{
				fileInfo.DlStatus = FileDownloadStatus.Cancel;
				return true;
			}
			
			return false;
		}

        /// <summary>
        /// This function checks to see if the file exist in the local repository.
        /// If it exist, before download it again the function the CRC is validated.
        /// If these all matched, then the file is no download.
        /// </summary>
        /// <param name="info"></param>
		private void CacheFiles(FileDownloadInfo info)
		{
            // With no CRC to check against, the local copy is left alone and the file is always
            // copied again.
            if (info.Bean.CRC == null || info.Bean.CRC == "")
            {
                return;
            }
            
			if(File.Exists(info.Bean.LocalPath))
			{
                // A matching copy is marked finished on both the bean and the download info; a
                // mismatched copy is recorded and deleted so the copy starts from scratch.
                if (CrcGenerator.ValidateCrc(info.Bean.LocalPath, info.Bean.CRC, true))
                {
                    info.Bean.Status = Telrevex.FileDownloader.DownloadStatus.DownloadFinished;
					info.DlStatus = FileDownloadStatus.AlreadyDownloaded;
				}
				else
				{
                    EnvironmentUtilities.RecordCrcFailedFileInCache(info.Bean.LocalPath, "", "");
					File.Delete(info.Bean.LocalPath);					
				}
			}			
		}

        /// <summary>
        /// This function call the cache function.
        /// </summary>
        /// <param name="fileinfo"></param>
        /// <returns></returns>
        private bool IsAlreadyDownload(FileDownloadInfo fileInfo)
        {
            // The result comes only from the DlStatus that CacheFiles may set, so a status already
            // AlreadyDownloaded also returns true.
            CacheFiles(fileInfo);

            if (fileInfo.DlStatus == FileDownloadStatus.AlreadyDownloaded)
            {
                return true;
            }
            
            return false;
        }
        /// <summary>
        /// the general download is used when the file has no unc. 
        /// To read or write from the server or local repository stream object is used. 
        /// </summary>
        /// <param name="fileinfo"></param>
        /// <param name="Downdelegate"></param>
		private void GeneralDownload(FileDownloadInfo fileInfo, downloadingDelegate downDelegate)
		{
			FileStream destination     = null;
			FileStream source          = null;
			BinaryWriter writer        = null;
			BinaryReader reader		   = null;
			// The flag is cleared and the state set before Init, so a Cancel that arrives during
			// Init is honoured.
			cancel						= false;
			downloadingstates			= DOWNLOADING_STATES.DOWNLOADING;
			try
			{
				Init(fileInfo, downDelegate);
                if (IsAlreadyDownload(fileInfo))
                {
                    if (downDelegate != null && !cancel)
                        downDelegate(fileInfo.DownloadSize);
                    return;
                }
				
				if (IsCancel(fileInfo))
				{
					return;
				}

				// The first progress call passes the bytes already copied, so a resumed copy's
				// progress starts at that offset; later calls pass block sizes.
				if (downDelegate != null && fileInfo.DownloadSize > 0 && !cancel)
					downDelegate((long) fileInfo.DownloadSize);

                source = new FileStream(fileInfo.Bean.ServerPath, FileMode.Open, FileAccess.Read);
				// Both streams are positioned at DownloadSize to resume, e.g. with 16384 bytes
				// done, reading and writing both start at byte 16384.
				source.Seek(fileInfo.DownloadSize, SeekOrigin.Begin);
				reader = new BinaryReader(source);

				if (IsCancel(fileInfo))
				{
					return;
				}

				// OpenOrCreate does not truncate, so bytes before the resume offset are kept.
				destination = new FileStream(fileInfo.TempFilePath, FileMode.OpenOrCreate, FileAccess.Write);
				destination.Seek(fileInfo.DownloadSize, SeekOrigin.Begin);
				writer = new BinaryWriter(destination);

				if (IsCancel(fileInfo))
				{
					return;
				}
				byte[] data = reader.ReadBytes( BlockSize );

				if (IsCancel(fileInfo))
				{
					return;
				}
				// ReadBytes returns an empty array at end of stream; a final short block is
				// written, then the next read ends the loop.
				while( data.Length > 0 )
				{
					if (IsCancel(fileInfo))
					{
						return;
					}
					writer.Write( data );

					// The offset advances before the progress call, so a later resume starts after
					// the last written block.
					fileInfo.DownloadSize += data.Length;
					if (downDelegate != null && !cancel)
						downDelegate(data.Length);

					if (IsCancel(fileInfo))
					{
						return;
					}
                    data = reader.ReadBytes(BlockSize);

					if (IsCancel(fileInfo))
					{
						return;
					}

				}

				// Reached only when the loop ends at end of stream; cancelled runs keep status
				// Cancel.
				fileInfo.DlStatus = FileDownloadStatus.DownLoadFinished;
            }
			catch(Exception e)
			{
				// NotFoundAlready set in Init is kept so callers can tell a missing file from
				// other errors.
				if(fileInfo.DlStatus != FileDownloadStatus.NotFoundAlready)
				{
					logger.Info("the file did not download, some error were found", e);
					fileInfo.DlStatus = FileDownloadStatus.Failed;
				}
				throw e;
			}
			finally
			{
				// Runs on every exit, including the early cancel returns: streams are closed, End
				// is called and the state returns to IDLE.
				if( writer != null )
					writer.Close();
				if( source != null )
					source.Close();
				if( destination != null )
					destination.Close();
				if( reader != null )
					reader.Close();
			    fileInfo?.End();
				downloadingstates = DOWNLOADING_STATES.IDLE;
			}
		}
        /// <summary>
        /// This is a specific unc downloader using the conector call
        /// </summary>
        /// <param name="fileinfo"></param>
        /// <param name="Downdelegate"></param>
        private void UNCDownload(FileDownloadInfo fileInfo, downloadingDelegate downDelegate)
        {
            // A null info returns before any state changes.
            if (fileInfo == null) return;
            FileStream destination = null;
            FileStream source = null;
            BinaryWriter writer = null;
            BinaryReader reader = null;
            cancel = false;
            downloadingstates = DOWNLOADING_STATES.DOWNLOADING;

            if (IsAlreadyDownload(fileInfo))
            {
                if (downDelegate != null && !cancel)
                    downDelegate(fileInfo.DownloadSize);
                return;
            }
            try
            {
                if (IsCancel(fileInfo))
                {
                    return;
                }

                bool ret;

                if (IsCancel(fileInfo))
                {
                    return;
                }
                try
                {
                    FileToDownloadBean finfo = new FileToDownloadBean();
                    finfo = fileInfo.Bean;

                    Telrevex.UNCObject.Connector unccopy = Telrevex.UNC_Authenticator.UNCAuthenticator.UNCConnector;

                    // The connector receives the bean, a ref to the cancel flag and the delegate;
                    // a false result means the copy did not succeed.
                    ret = unccopy.DoEventDownloadBean(finfo, ref cancel, downDelegate);

                    Telrevex.UNCObject.DownloadStatus downloadstatus = (Telrevex.UNCObject.DownloadStatus)unccopy.Current;
                }
                catch (Exception e)
                {
                    logger.Info("some error were found during the unc call", e);
                    throw e;
                }
                finally
                {
                    // The info and temp files of the block-copy path are removed whether the
                    // connector call returned or threw.
                    File.Delete(fileInfo.InfoFilePath);
                    File.Delete(fileInfo.TempFilePath);
                }

                // A cancel seen after the connector returns overrides its result with status
                // Cancel.
                if (IsCancel(fileInfo))
                {
                    return;
                }
                // A failed connector call sets Failed and returns without an exception.
                if (!ret)
                {
                    logger.Info("the file did not download from the unc connector: " + fileInfo.Bean.ServerPath);
                    fileInfo.DlStatus = FileDownloadStatus.Failed;
                    return;
                }
                fileInfo.DlStatus = FileDownloadStatus.DownLoadFinished;
                return;
            }
            catch (Exception e)
            {
                if (fileInfo.DlStatus != FileDownloadStatus.NotFoundAlready)
                {
                    logger.Info("the file did not download, some error were found", e);
                    fileInfo.DlStatus = FileDownloadStatus.Failed;
                }
                throw e;
            }
            finally
            {
                // The streams are never opened on this path; this block still calls End and resets
                // the state to IDLE for every exit inside the try.
                if (writer != null)
                    writer.Close();
                if (source != null)
                    source.Close();
                if (destination != null)
                    destination.Close();
                if (reader != null)
                    reader.Close();
                fileInfo?.End();
                downloadingstates = DOWNLOADING_STATES.IDLE;
            }
        }
        /// <summary>
        /// This function check is unc was given, if so the uncdownload is used,
        /// if not general download is used.
        /// </summary>
        /// <param name="fileinfo"></param>
        /// <param name="Downdelegate"></param>
		public void StartDownload( FileDownloadInfo fileInfo , downloadingDelegate downDelegate )
        {
            //check the unc
            if (fileInfo.Bean.RepositoryLocation.StartsWith(@"\\"))
            {
                // Only a RepositoryLocation beginning with `\\` is queried; it must be non-null
                // here. The static ConnectFromConnector flag is overwritten on every call.
                Telrevex.UNCObject.Connector unccopy = Telrevex.UNC_Authenticator.UNCAuthenticator.UNCConnector;
                unccopy.DoEvent(Telrevex.UNCObject.UNCAction.Query, fileInfo.Bean.RepositoryLocation);
                if (((Telrevex.UNCObject.GeneralStatus)unccopy.Current).IsSuccess)
                {
                    Telrevex.UNC_Authenticator.UNCAuthenticator.ConnectFromConnector = true;
                }
                else
                {
                    Telrevex.UNC_Authenticator.UNCAuthenticator.ConnectFromConnector = false;
                }
            }
            else
                Telrevex.UNC_Authenticator.UNCAuthenticator.ConnectFromConnector = false;

            // A successful query selects the connector path; every other case copies blocks
            // directly.
            if (Telrevex.UNC_Authenticator.UNCAuthenticator.ConnectFromConnector)
            {
                UNCDownload(fileInfo, downDelegate);
            }
            else
            GeneralDownload( fileInfo , downDelegate );

            // Logged only when the chosen download returns; an exception from either path skips
            // it.
            logger.Logger.Log(Telrevex.Util.Log.Level.Info,
                               "download file: " + fileInfo.Bean.ServerPath +
                               "connectFromConnector: " + Telrevex.UNC_Authenticator.UNCAuthenticator.ConnectFromConnector);
        }
    }
}
