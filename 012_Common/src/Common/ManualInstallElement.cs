using System;
using Telrevex.XmlPackageProcessor.Util;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The command that installs the package by hand: &lt;ManualInstall type="CMD" default="EN"&gt;&lt;Cmdline .../&gt;&lt;/ManualInstall&gt;
    /// </summary>
    [Serializable]
    public class ManualInstallElement : IElement
    {
        private ManualInstallType type;
        private Language def;
        private CmdlineElement[] cmdline = new CmdlineElement[0];

        public ManualInstallType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        public Language Default
        {
            get { return this.def; }
            set { this.def = value; }
        }

        public CmdlineElement[] Cmdline
        {
            get { return this.cmdline; }
            set { this.cmdline = value; }
        }

        public override bool Equals(Object obj)
        {
            ManualInstallElement omanual = obj as ManualInstallElement;
            return omanual != null && this.Type == omanual.Type && this.Default == omanual.Default &&
                Misc.CompareArrays(this.Cmdline, omanual.Cmdline, false);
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
            get { return "ManualInstall"; }
        }
    }
}
