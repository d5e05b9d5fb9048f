// Stand-in for the Vantage service SDK's AddinManifest: the AddinManifest.xml an add-in is installed with.
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Addin
{
    [System.Xml.Serialization.XmlRoot("AddinManifest")]
    public class AddinManifest : Serialization<AddinManifest>
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
