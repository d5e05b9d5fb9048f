/*
 * Deploy zone read from XML: a named, filterable entry whose Apps element holds the group of app
 * components.
 */
using System.Xml.Serialization;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    public class UpdateSubscription : FilterAble
    {
        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        [XmlElement("Apps")]
        public AppGroup AppGroup
        {
            get;
            set;
        }
    }
}
