namespace Telrevex.FileDownloader
{
    /// <summary>
    /// A file to download: where from, where to, its size and CRC, and how its download went.
    /// </summary>
    public class FileToDownloadBean
    {
        public string ServerPath { get; set; }

        public string LocalPath { get; set; }

        /// <summary>
        /// The repository the file comes from (a folder, a share or a URL)
        /// </summary>
        public string RepositoryLocation { get; set; }

        public string CRC { get; set; }

        public long Size { get; set; }

        public DownloadStatus Status { get; set; }
    }

    /// <summary>
    /// The files of one package to download.
    /// </summary>
    public class UpdateToDownloadBean
    {
        public string packageid;

        public FileToDownloadBean[] lstFileToDownloadBean;
    }

    /// <summary>
    /// State of a file download; a new bean is None. The names of the several callers share the value of their state.
    /// </summary>
    public enum DownloadStatus
    {
        None = 0,
        DOWNLOADING,
        Downloaded,
        Success = Downloaded,
        DownloadFinished = Downloaded,
        DOWNLOAD_COMPLETED = Downloaded,
        AlreadyDownloaded,
        Cached = AlreadyDownloaded,
        Failed,
        FAILED = Failed,
        Error = Failed
    }

    /// <summary>
    /// Receives the progress of a download, in bytes.
    /// </summary>
    public delegate void downloadingDelegate(long size);

    public class DownloadException : System.Exception
    {
        public DownloadException()
        {
        }

        public DownloadException(string msg) : base(msg)
        {
        }

        public DownloadException(string msg, System.Exception inner) : base(msg, inner)
        {
        }
    }
}
