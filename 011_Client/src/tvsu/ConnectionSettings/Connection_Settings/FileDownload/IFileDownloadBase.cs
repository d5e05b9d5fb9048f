using Telrevex.FileDownloader;

namespace Tvsu.FileDownloader
{
    /// <summary>
    /// Downloads one file described by a FileDownloadInfo: HttpsDownload from a server, LocalDownload from a folder.
    /// </summary>
    public interface IFileDownloadBase
    {
        void StartDownload(FileDownloadInfo fileInfo, downloadingDelegate downDelegate);

        void Cancel();
    }
}
