using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// A file of a package: &lt;File id="EN" name="setup.exe" crc="..." size="1024"/&gt;.
    /// The id tells the language of a readme or license.
    /// </summary>
    [Serializable]
    public class FileElement : IElement
    {
        private Language id;
        private string name;
        private string crc;
        private long size;

        public Language Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string CRC
        {
            get { return this.crc; }
            set { this.crc = value; }
        }

        public long Size
        {
            get { return this.size; }
            set { this.size = value; }
        }

        public override bool Equals(Object obj)
        {
            FileElement ofile = obj as FileElement;
            return ofile != null && this.Id == ofile.Id && this.Name == ofile.Name &&
                this.CRC == ofile.CRC && this.Size == ofile.Size;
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
            get { return "File"; }
        }
    }
}
