using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// A device that the _Ioctl detection method asks the device detector about:
    /// &lt;Device type="GWWAN" index="0" parameter=""/&gt;
    /// </summary>
    [Serializable]
    public class DeviceElement : IElement
    {
        private string type;
        private int index;
        private string parameter;

        public string Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        public int Index
        {
            get { return this.index; }
            set { this.index = value; }
        }

        public string Parameter
        {
            get { return this.parameter; }
            set { this.parameter = value; }
        }

        public override bool Equals(Object obj)
        {
            DeviceElement other = obj as DeviceElement;
            return other != null && this.Type == other.Type && this.Index == other.Index && this.Parameter == other.Parameter;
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
            get { return "Device"; }
        }
    }
}
