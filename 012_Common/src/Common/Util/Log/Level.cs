namespace Telrevex.Util.Log
{
    /// <summary>
    /// Log levels, lowest to highest. The names of the several logging styles in use
    /// (Severe, SEVERE, ERROR ...) share the value of their level.
    /// </summary>
    public enum Level
    {
        Finest = 300,
        TRACE = Finest,
        VERBOSE = Finest,
        Finer = 400,
        Fine = 500,
        DEBUG = Fine,
        CONFIG = 700,
        Info = 800,
        INFO = Info,
        INFORMATION = Info,
        MESSAGE = Info,
        Warning = 900,
        WARNING = Warning,
        WARN = Warning,
        Severe = 1000,
        SEVERE = Severe,
        Error = Severe,
        ERROR = Severe,
        Exception = Severe,
        EXCEPTION = Severe
    }
}
