namespace Tvsu.GenericPackageInstaller
{
    /// <summary>
    /// Installs one update and tells how far it has got.
    /// </summary>
    public interface IUpdateInstaller
    {
        int Progress { get; set; }

        bool InstallUpdate(ref int iReturnCode);
    }
}
