namespace Tvsu.Sdk.Event
{

    /// <summary>
    /// Represents a DownloadProcessEvent.
    /// </summary>
    public class DownloadProcessEvent : AbstractEvent
    {
        /// <summary>
        /// The byte counters are independent fields. Nothing keeps BytesDownloaded plus
        /// BytesRemainig equal to TotalBytesToDownload, so whoever raises the event must fill all
        /// three consistently.
        /// </summary>
        private long bytesDownloaded;
        private long bytesRemaining;
        private long totalBytesToDownload;
        /// <summary>
        /// Counts updates, not bytes, hence an int while the byte fields are long.
        /// </summary>
        private int totalUpdatesToDownload;

        /// <summary>
        ///  DownloadProcessEvent() *
        /// </summary>
        public DownloadProcessEvent()
        { }

        /// <summary>
        ///  Gets or Sets the property: BytesDownloaded
        /// </summary>
        public long BytesDownloaded
        {
            get { return bytesDownloaded; }
            set { bytesDownloaded = value; }
        }

        /// <summary>
        ///  Gets or Sets the property: BytesRemainig
        /// </summary>
        public long BytesRemainig
        {
            get { return bytesRemaining; }
            set { bytesRemaining = value; }
        }

        /// <summary>
        ///  Gets or Sets the property: BytesToDownload
        /// </summary>
        public long TotalBytesToDownload
        {
            get { return totalBytesToDownload; }
            set { totalBytesToDownload = value; }
        }


        /// <summary>
        ///  Gets or Sets the property: UpdatesToDownload
        /// </summary>
        public int TotalUpdatesToDownload
        {
            get { return totalUpdatesToDownload; }
            set { totalUpdatesToDownload = value; }
        }

    }
}
