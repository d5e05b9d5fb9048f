using Telrevex.ConnectionSettings;
using Telrevex.Util.Log;

namespace Telrevex.FileDownloader
{
    /// <summary>
    /// Downloads one file over a connection that FactoryFileDownloader chose for it.
    /// </summary>
    public interface IFileDownloader
    {
        ConnectionSettingsBean connectionSettingsBean { get; set; }

        FileToDownloadBean fileToDownloadBean { get; set; }

        bool AllowRedirect { get; set; }

        /// <summary>
        /// Host names (".domain" for a whole domain) whose HTTPS server certificates are accepted
        /// </summary>
        string[] Certificates { get; set; }

        int BlockSize { get; set; }

        string Method { get; set; }

        /// <summary>
        /// When true the body of an error response is written to the local file too
        /// </summary>
        bool WriteResponseErrorStream { get; set; }

        ILogger Logger { get; set; }

        /// <summary>
        /// HTTP status of the last request, 0 when no response came
        /// </summary>
        int ResponseStatus { get; }

        long DownloadedBytes { get; }

        void AddHeader(string name, string value);

        string GetHeader(string name);

        void SetDownloadDelegate(downloadingDelegate downDelegate);

        void StartDownload();

        void CancelDownload();
    }
}
