using System;
using Telrevex.XmlPackageProcessor.Util;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// A driver install from an INF file in one language:
    /// &lt;INFCmd id="EN" infFile="driver.inf" mfg="Maker"&gt;&lt;DeviceDesc&gt;Device&lt;/DeviceDesc&gt;&lt;/INFCmd&gt;
    /// </summary>
    [Serializable]
    public class INFCmdElement : IElement
    {
        private Language id;
        private string infFile;
        private string mfg;
        private string[] deviceDesc = new string[0];

        public Language Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string INFfile
        {
            get { return this.infFile; }
            set { this.infFile = value; }
        }

        public string MFG
        {
            get { return this.mfg; }
            set { this.mfg = value; }
        }

        public string[] DeviceDesc
        {
            get { return this.deviceDesc; }
            set { this.deviceDesc = value; }
        }

        public override bool Equals(Object obj)
        {
            INFCmdElement oinf = obj as INFCmdElement;
            return oinf != null && this.Id == oinf.Id && this.INFfile == oinf.INFfile && this.MFG == oinf.MFG &&
                Misc.CompareArrays(this.DeviceDesc, oinf.DeviceDesc, true);
        }

        public override string ToString()
        {
            return XmlEngine.GetXml(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public string ElementName
        {
            get { return "INFCmd"; }
        }
    }
}
