namespace Telrevex.FileDownloader
{
    /// <summary>
    /// Downloads a file from a server or a repository folder, whichever its server path names (the engine's GeneralDownloader).
    /// </summary>
    public interface IGeneralDownloader
    {
        bool Download(FileToDownloadBean bean);

        bool Download(FileToDownloadBean bean, downloadingDelegate downDelegate);

        void Stop();
    }
}
