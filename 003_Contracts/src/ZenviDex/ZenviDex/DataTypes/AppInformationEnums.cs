namespace Telrevex.DataTypes
{
    /// <summary>
    /// Whether an application's installer URL is used as it is or is built at run time
    /// </summary>
    public enum UrlType
    {
        Fixed,
        Dynamic
    }

    /// <summary>
    /// The account an application's installer runs under
    /// </summary>
    public enum InstallContext
    {
        System,
        User,
        Admin
    }

    /// <summary>
    /// Whether an installer's return code means success or failure
    /// </summary>
    public enum ReturnCodeType
    {
        Success,
        Failure
    }
}
