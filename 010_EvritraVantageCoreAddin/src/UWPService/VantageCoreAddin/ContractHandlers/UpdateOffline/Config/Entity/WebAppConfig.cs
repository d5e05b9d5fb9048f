/*
 * XML model of the web app configuration: the WebAppConfig root holds DeployZone elements, each
 * with an Apps element whose level attribute and App children form an AppGroup. FromXml and ToXml
 * convert the whole tree to and from text. WebAppConfigCache pairs an ETag with cached text.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    [XmlRoot("Apps")]
    public class AppGroup
    {
        [XmlAttribute("level")]
        public int Level
        {
            get;
            set;
        }

        [XmlElement("App")]
        public List<AppComponent> Apps
        {
            get;
            set;
        }
    }
    public class WebAppConfigCache : Serialization<WebAppConfigCache>
    {
        public string ETag
        {
            get;
            set;
        }

        public string Cache
        {
            get;
            set;
        }
    }
    [XmlRoot("WebAppConfig")]
    public class WebAppConfig
    {
        [XmlElement("DeployZone")]
        public List<UpdateSubscription> Subscriptions
        {
            get;
            set;
        }

        public static WebAppConfig FromXml(string payload)
        {
            return Serialization<WebAppConfig>.FromXml(payload);
        }

        public string ToXml()
        {
            return XmlStringSerializer.Serialize(this);
        }
    }
}
