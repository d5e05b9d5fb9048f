namespace Telrevex.ConnectionSettings
{
    /// <summary>
    /// Finds how to connect to a URL: directly or through a proxy.
    /// </summary>
    public interface IConnectionSettings
    {
        ConnectionSettingsBean GetConnectionForURL(string url);
    }

    /// <summary>
    /// Kind of connection; a bean that was never given one is DIRECT.
    /// </summary>
    public enum CONNECTION_TYPE
    {
        DIRECT = 0,
        PROXY,
        SOCK,
        SOCKS,
        EVRITRA_ID_PROXY
    }
}
