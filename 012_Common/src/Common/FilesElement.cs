using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The files of a package by kind:
    /// &lt;Files&gt;&lt;Installers&gt;&lt;File .../&gt;&lt;/Installers&gt;&lt;Readmes default="EN"&gt;...&lt;/Readmes&gt;
    /// &lt;Licenses&gt;, &lt;Externals&gt;, &lt;AppIcons&gt;&lt;/Files&gt;
    /// </summary>
    [Serializable]
    public class FilesElement : IElement
    {
        private FileList installers;
        private FileList readmes;
        private FileList licenses;
        private FileList externals;
        private FileList appIcons;

        public FileList Installers
        {
            get { return this.installers; }
            set { this.installers = value; }
        }

        public FileList Readmes
        {
            get { return this.readmes; }
            set { this.readmes = value; }
        }

        public FileList Licenses
        {
            get { return this.licenses; }
            set { this.licenses = value; }
        }

        public FileList Externals
        {
            get { return this.externals; }
            set { this.externals = value; }
        }

        public FileList AppIcons
        {
            get { return this.appIcons; }
            set { this.appIcons = value; }
        }

        public override bool Equals(Object obj)
        {
            FilesElement ofiles = obj as FilesElement;
            return ofiles != null && Object.Equals(this.Installers, ofiles.Installers) &&
                Object.Equals(this.Readmes, ofiles.Readmes) && Object.Equals(this.Licenses, ofiles.Licenses) &&
                Object.Equals(this.Externals, ofiles.Externals) && Object.Equals(this.AppIcons, ofiles.AppIcons);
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
            get { return "Files"; }
        }
    }
}
