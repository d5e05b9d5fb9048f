/*
 * Defines a fixed set of download and install outcome codes for metric reporting, each paired with
 * a readable message. Every property builds a new MetricResultStatusItem each time it is read, so
 * a caller can change the returned item without affecting later reads.
 */
namespace Evritra.Vantage.SystemUpdateAddin.GeneralService.DataType
{
    public static class MetricResultStatus
    {
        /// <summary>
        /// Each read returns a fresh instance, so two reads are never reference-equal; compare them
        /// by Code instead.
        /// </summary>
        public static MetricResultStatusItem RetryingDownload => new MetricResultStatusItem { Code = "14", Message = "Retrying to download" };
        public static MetricResultStatusItem SuccessRetryDownload => new MetricResultStatusItem { Code = "15", Message = "Successfully download after retry" };
        public static MetricResultStatusItem FailedRetryDownload => new MetricResultStatusItem { Code = "16", Message = "Failed to download after retry" };
        public static MetricResultStatusItem FailedDownload => new MetricResultStatusItem { Code = "9", Message = "Failed to download" };
        public static MetricResultStatusItem FailedInstall => new MetricResultStatusItem { Code = "10", Message = "Failed to install" };
        public static MetricResultStatusItem SuccessInstall => new MetricResultStatusItem { Code = "12", Message = "Successfully installed" };
        public static MetricResultStatusItem DownloadStarted => new MetricResultStatusItem { Code = "13", Message = "Start to download" };
        public static MetricResultStatusItem SuccessDownload => new MetricResultStatusItem { Code = "17", Message = "Successfully download" };
    }
    /// <summary>
    /// Holds one status: Code is a numeric string and Message is its readable text.
    /// </summary>
    public class MetricResultStatusItem
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
