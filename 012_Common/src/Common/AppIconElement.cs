using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The icon of the application that the package installs: &lt;AppIcon&gt;icon.png&lt;/AppIcon&gt;
    /// </summary>
    [Serializable]
    public class AppIconElement : IElement
    {
        private string appIcon;

        public string AppIcon
        {
            get { return this.appIcon; }
            set { this.appIcon = value; }
        }

        public override bool Equals(Object obj)
        {
            AppIconElement other = obj as AppIconElement;
            return other != null && Object.Equals(this.AppIcon, other.AppIcon);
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
            get { return "AppIcon"; }
        }
    }
}
