using System;

namespace Telrevex.Nls
{
    /// <summary>
    /// Which language LanguageLoader loaded: the override, the OS language, the default, English, or none (Error).
    /// </summary>
    public enum LanguageType
    {
        Error,
        Override,
        OS,
        Default,
        English
    }

    /// <summary>
    /// Thrown when no language pack can be loaded.
    /// </summary>
    public class LanguageNotFoundException : Exception
    {
        public LanguageNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when a resource file cannot be read.
    /// </summary>
    public class ResourceNotLoadedException : Exception
    {
        public ResourceNotLoadedException(string message, Exception cause) : base(message, cause)
        {
        }
    }
}
