namespace Evritra.Vantage.SystemUpdateAddin.PayloadTypes
{
    /// <summary>
    /// The error code of the service's answer to a calc request
    /// </summary>
    public enum ADRetCode
    {
        Succeed = 0
    }
}
