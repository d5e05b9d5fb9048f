namespace Tvsu.Engine.Process
{
    /// <summary>
    /// What an ObsoleteUpdateCleanUpProcess cleans: the cached packages that are no longer in their catalog,
    /// or the installers of packages that left their catalog (RemoveInstaller, as the scan names it).
    /// </summary>
    public enum FileCleanType
    {
        RemovePackagesNotInCatalog,
        CleanInstallerInCataglPackage,
        RemoveInstaller = CleanInstallerInCataglPackage
    }
}
