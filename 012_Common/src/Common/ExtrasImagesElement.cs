using System;
using Telrevex.XmlPackageProcessor.Util;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The images that come with the package, downloaded with its external files:
    /// &lt;ExtrasImages default="EN"&gt;&lt;File .../&gt;&lt;/ExtrasImages&gt;
    /// </summary>
    [Serializable]
    public class ExtrasImagesElement : IElement
    {
        private Language def;
        private FileElement[] imageFiles = new FileElement[0];

        public Language Default
        {
            get { return this.def; }
            set { this.def = value; }
        }

        public FileElement[] ImageFiles
        {
            get { return this.imageFiles; }
            set { this.imageFiles = value; }
        }

        public override bool Equals(Object obj)
        {
            ExtrasImagesElement other = obj as ExtrasImagesElement;
            return other != null && this.Default == other.Default && Misc.CompareArrays(this.ImageFiles, other.ImageFiles, false);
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
            get { return "ExtrasImages"; }
        }
    }
}
