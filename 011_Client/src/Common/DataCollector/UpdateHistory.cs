namespace Tvsu.UpdateHistory
{
    /// <summary>
    /// One row of the update history database (update_history.db) that UpdateHistoryManager keeps for the WMI export.
    /// </summary>
    public class UpdateHistory
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Status { get; set; }
        public string Version { get; set; }
        public string AddtionalInfo { get; set; }
        public string Severity { get; set; }
        public string InstallDate { get; set; }
        public string HardwareId { get; set; }
    }
}
