using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// A title in one language: &lt;Desc id="EN"&gt;value&lt;/Desc&gt;
    /// </summary>
    [Serializable]
    public class DescElement : IElement
    {
        private Language id;
        private string value;

        public Language Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        public override bool Equals(Object obj)
        {
            DescElement odesc = obj as DescElement;
            return odesc != null && this.Id == odesc.Id && this.Value == odesc.Value;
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
            get { return "Desc"; }
        }
    }
}
