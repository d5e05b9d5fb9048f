using System;
using System.IO;
using System.Xml;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// Loads an XML package descriptor (File names it) into a PackageElement and validates descriptors against a schema.
    /// </summary>
    public class PackageProcessor : IDisposable
    {
        private string file;
        private PackageElement package;

        /// <summary>
        /// The path of the descriptor, named in the messages
        /// </summary>
        public string File
        {
            get { return this.file; }
            set { this.file = value; }
        }

        /// <summary>
        /// The package loaded last
        /// </summary>
        public PackageElement Package
        {
            get { return this.package; }
        }

        /// <summary>
        /// Loads the descriptor; InvalidPackageException when it cannot be read into a package
        /// </summary>
        public void LoadFromFile(Stream fsXmlFile)
        {
            try
            {
                this.package = XmlEngine.LoadPackage(fsXmlFile);
            }
            catch (InvalidPackageException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidPackageException("The descriptor " + this.file + " could not be loaded: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Whether the descriptor is valid against the schema (an XSD file);
        /// RequiredFileNotFoundException when there is no descriptor
        /// </summary>
        public static bool ValidateDescriptor(string xmlFile, string schemaPath)
        {
            if (!System.IO.File.Exists(xmlFile))
            {
                throw new RequiredFileNotFoundException("The descriptor " + xmlFile + " does not exist");
            }
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(xmlFile, settings))
            {
                return XmlEngine.Validate(reader, schemaPath);
            }
        }

        public void Dispose()
        {
            this.package = null;
        }
    }
}
