namespace Evritra.Vantage.SystemUpdateAddin.GeneralService.DataType
{
    /// <summary>
    /// What the add-in is doing with an application component, kept by name in the registry under the app's id
    /// </summary>
    public enum GenericDownloadAndInstallStatus
    {
        Idle,
        Downloading,
        Installing
    }
}
