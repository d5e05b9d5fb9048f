namespace Tvsu.UpdateHistory
{
    /// <summary>
    /// The last installation result of one package as UpdateHistoryRecorder keeps it for the add-in's history view.
    /// InstallDate is in ticks.
    /// </summary>
    public class DetailedUpdateHistory
    {
        public string Id { get; set; }
        public string PackageName { get; set; }
        public string PackageDesc { get; set; }
        public string Version { get; set; }
        public long InstallDate { get; set; }
        public string Status { get; set; }
        public string PackageSize { get; set; }
        public string PackageReleaseDate { get; set; }
        public string RebootType { get; set; }
        public string Crc { get; set; }
        public string HardwareId { get; set; }
    }
}
