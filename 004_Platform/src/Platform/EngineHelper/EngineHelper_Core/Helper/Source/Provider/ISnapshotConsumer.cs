namespace Source.Provider
{
    /// <summary>
    /// Is told by the SnapshotManager how the collection of each section goes.
    /// </summary>
    public interface ISnapshotConsumer
    {
        /// <summary>
        /// Reports the state of a section.
        /// </summary>
        /// <param name="section">the section being collected</param>
        /// <param name="status">1 collecting, Constant.No_Error collected, else the error of the section</param>
        /// <param name="percent">the share of the sections done</param>
        /// <returns>false to stop the collection</returns>
        bool Report(string section, int status, int percent);
    }
}
