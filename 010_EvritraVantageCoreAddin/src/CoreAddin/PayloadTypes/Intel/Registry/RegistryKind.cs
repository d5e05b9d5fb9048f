namespace Evritra.Vantage.CoreAddin.PayloadTypes.Registry
{
    using System;
    using Newtonsoft.Json;

    #region Enums
    /// <summary>
    /// Defines with types are supported by Intel registry class abstraction.
    /// </summary>
    /// 
    public enum RegistryKind
    {
        /// <summary>
        /// A fixed length string value (no nested types supported).
        /// </summary>
        [JsonProperty("string")]
        String = 0,

        /// <summary>
        /// 32-bit unsigned integer.
        /// </summary>
        [JsonProperty("dword")]
        DWord = 1,
    }

    #endregion Enums
}
