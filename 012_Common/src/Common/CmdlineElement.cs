using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// An install command in one language: &lt;Cmdline id="EN" userContext="False"&gt;setup.exe -s&lt;/Cmdline&gt;
    /// </summary>
    [Serializable]
    public class CmdlineElement : IElement
    {
        private Language id;
        private string command;
        private bool userContext;

        public Language Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string Commad
        {
            get { return this.command; }
            set { this.command = value; }
        }

        /// <summary>
        /// The command runs in the context of the logged-on user
        /// </summary>
        public bool UserContext
        {
            get { return this.userContext; }
            set { this.userContext = value; }
        }

        public override bool Equals(Object obj)
        {
            CmdlineElement ocmd = obj as CmdlineElement;
            return ocmd != null && this.Id == ocmd.Id && this.Commad == ocmd.Commad && this.UserContext == ocmd.UserContext;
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
            get { return "Cmdline"; }
        }
    }
}
