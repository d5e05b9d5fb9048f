using System;
using Telrevex.XmlPackageProcessor.Util;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// How the package installs:
    /// &lt;Install type="CMD" returnType="IGNORE" rc="0 3010" rcFailure="" rcCancel="" default="EN"&gt;
    /// &lt;Cmdline id="EN"&gt;setup.exe -s&lt;/Cmdline&gt; or &lt;INFCmd .../&gt;&lt;/Install&gt;.
    /// The return code is checked against the success codes (rc) or the failure codes (rcFailure), as returnType says.
    /// </summary>
    [Serializable]
    public class InstallElement : IElement
    {
        private InstallType type;
        private ReturnCodeType returnType;
        private string rc = "";
        private string rcFailure = "";
        private string rcCancel = "";
        private Language def;
        private CmdlineElement[] cmdline = new CmdlineElement[0];
        private INFCmdElement[] infCmd = new INFCmdElement[0];

        public InstallType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        public ReturnCodeType ReturnType
        {
            get { return this.returnType; }
            set { this.returnType = value; }
        }

        public string RC
        {
            get { return this.rc; }
            set { this.rc = value; }
        }

        public string RCfailure
        {
            get { return this.rcFailure; }
            set { this.rcFailure = value; }
        }

        public string RCcancel
        {
            get { return this.rcCancel; }
            set { this.rcCancel = value; }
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

        public INFCmdElement[] INFCmd
        {
            get { return this.infCmd; }
            set { this.infCmd = value; }
        }

        public override bool Equals(Object obj)
        {
            InstallElement oinstall = obj as InstallElement;
            return oinstall != null && this.Type == oinstall.Type && this.ReturnType == oinstall.ReturnType &&
                this.RC == oinstall.RC && this.RCfailure == oinstall.RCfailure && this.RCcancel == oinstall.RCcancel &&
                this.Default == oinstall.Default && Misc.CompareArrays(this.Cmdline, oinstall.Cmdline, false) &&
                Misc.CompareArrays(this.INFCmd, oinstall.INFCmd, false);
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
            get { return "Install"; }
        }
    }
}
