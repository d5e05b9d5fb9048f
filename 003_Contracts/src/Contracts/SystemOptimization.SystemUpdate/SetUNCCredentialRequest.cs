/*
 * Carries a path, host, user name, password, save flag and application name for setting a
 * credential. It serializes as JSON with camelCase names or as XML with PascalCase elements under
 * a SetUNCCredentialRequest root.
 */
using Evritra.VantageService.Utilities;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "SetUNCCredentialRequest", Namespace = null)]
    public sealed class SetUNCCredentialRequest : SerializeUtil.Serialization<SetUNCCredentialRequest>
    {
        [Newtonsoft.Json.JsonProperty("path")]
        [XmlElement("Path")]
        public string Path { get; set; }

        [Newtonsoft.Json.JsonProperty("host")]
        [XmlElement("Host")]
        public string Host { get; set; }

        [Newtonsoft.Json.JsonProperty("username")]
        [XmlElement("Username")]
        public string Username { get; set; }

        [Newtonsoft.Json.JsonProperty("password")]
        [XmlElement("Password")]
        public string Password { get; set; }

        [Newtonsoft.Json.JsonProperty("saveCredential")]
        [XmlElement("SaveCredential")]
        public string SaveCredential { get; set; }

        [Newtonsoft.Json.JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }

        /// <summary>
        /// Every string except AppName starts empty, so AppName stays null until set while the
        /// others are non-null on a new instance.
        /// </summary>
        public SetUNCCredentialRequest()
        {
            Path = string.Empty;
            Host = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            SaveCredential = string.Empty;
        }
    }
}
