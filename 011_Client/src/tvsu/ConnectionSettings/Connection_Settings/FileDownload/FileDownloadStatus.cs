namespace Tvsu.FileDownloader
{
    /// <summary>
    /// Where the download of one file stands (FileDownloadInfo.DlStatus); FileDownloadInfo.End turns it into the
    /// bean's DownloadStatus.
    /// </summary>
    public enum FileDownloadStatus
    {
        BeginDownloaded,
        DownLoadFinished,
        AlreadyDownloaded,
        NotFoundAlready,
        NeedRetryAgain,
        Failed,
        Cancel
    }
}
