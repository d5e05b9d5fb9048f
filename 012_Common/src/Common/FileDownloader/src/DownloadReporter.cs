namespace Telrevex.FileDownloader
{
    /// <summary>
    /// Base of the downloaders that report the bytes downloaded to a delegate.
    /// </summary>
    public abstract class DownloadReporter
    {
        protected downloadingDelegate downDelegate;

        public void SetDownloadDelegate(downloadingDelegate downDelegate)
        {
            this.downDelegate = downDelegate;
        }

        /// <summary>
        /// Reports the bytes downloaded so far of the current file
        /// </summary>
        protected void ReturnDownloadedSize(long size)
        {
            if (downDelegate != null)
            {
                downDelegate(size);
            }
        }
    }
}
