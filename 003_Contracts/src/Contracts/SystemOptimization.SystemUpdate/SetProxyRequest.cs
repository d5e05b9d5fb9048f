/*
 * A proxy settings request carrying the proxy type, host, port, username, password, a
 * save-credential flag held as text, and the calling application's name.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "SetProxyRequest", Namespace = null)]
    public sealed class SetProxyRequest : Serialization<SetProxyRequest>
    {
        [JsonProperty("proxyType")]
        [XmlElement("ProxyType")]
        public string ProxyType { get; set; }

        [JsonProperty("host")]
        [XmlElement("Host")]
        public string Host { get; set; }

        /// <summary>
        /// HostPort is a string, so this type enforces neither a numeric form nor a port range.
        /// </summary>
        [JsonProperty("hostPort")]
        [XmlElement("HostPort")]
        public string HostPort { get; set; }

        [JsonProperty("username")]
        [XmlElement("Username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        [XmlElement("Password")]
        public string Password { get; set; }

        [JsonProperty("saveCredential")]
        [XmlElement("SaveCredential")]
        public string SaveCredential { get; set; }

        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }

        /// <summary>
        /// Every field except AppName starts empty; AppName stays null unless the caller sets it.
        /// </summary>
        public SetProxyRequest()
        {
            ProxyType = string.Empty;
            Host = string.Empty;
            HostPort = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            SaveCredential = string.Empty;
        }
    }
}
