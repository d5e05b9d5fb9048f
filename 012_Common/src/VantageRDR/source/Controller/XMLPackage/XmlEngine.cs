using System;
using Telrevex.Util.Log;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Text;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// Assistant class for the rest of the classes that need to work with XML descriptor, 
    /// all these classes should extend from this class. 
    /// </summary>
    internal class XmlEngine
    {
        /// <summary>
        /// Property where an instance of the logger will be set to be used in this application
        /// </summary>
        public static ILogger Logger
        {
            set
            {
                // Rejecting null keeps logger usable everywhere without further checks.
                if (null == value)
                    throw new NullReferenceException("The logger can not be null");
                logger = value;
            }
        }

        /// <summary>
        /// The logger that will be used to log the messages of the execution of the methods of this class.
        /// </summary>
        private static ILogger logger = new NullLogger();

        /// <summary>
        /// Process-wide version state: each LoadPackage overwrites it, and SavePackage reads and
        /// may change it.
        /// </summary>
        private static PCDDescriptorVersionValue pcd = PCDDescriptorVersionValue.Instance;
        private static bool validationErrors = false;

        /// <summary>
        /// This method will read the version number written into an xml descriptor file
        /// </summary>
        /// <param name="fsXmlFile">the xml file to be parsed</param>
        private static void getVersion(Stream fsXmlFile)
        {
            string strValue = null;
            // The stream is read twice, once to count and once to extract, so it must be seekable.
            fsXmlFile.Position = 0;
            int n = versionNumber(fsXmlFile);
            fsXmlFile.Position = 0;
            
            if (n == 0)
            {
                // A descriptor with no version marker is treated as 229.
                pcd.PCDDescriptorVersion = "229"; // return default
                return;
            }
            else if (n == 1) {
                XmlTextReader xmlDoc = new XmlTextReader(fsXmlFile);
                xmlDoc.XmlResolver = null;
                while (xmlDoc.Read())
                {
                    // Same test as versionNumber, which found exactly one match, so this block
                    // runs at most once.
                    if (xmlDoc.NodeType == XmlNodeType.ProcessingInstruction ||
                        xmlDoc.GetAttribute("pcdDescriptor") != null)
                    {
                        if (xmlDoc.GetAttribute("pcdDescriptor") == null)
                            strValue = xmlDoc.Value;
                        else
                            strValue = xmlDoc.GetAttribute("pcdDescriptor");
                        strValue = rearrangeVersion(strValue);
                        if (strValue != null)
                        {
                            if (isValidVersion(strValue))
                            {
                                strValue = strValue.ToUpper();
                                if (xmlDoc.GetAttribute("pcdDescriptor") == null)
                                {
                                    // The instruction value after whitespace removal looks like
                                    // version="0230"; the first 10 characters are version="0 and
                                    // the last is the closing quote, so 14 characters give
                                    // Substring(10, 3) = "230".
                                    setVersion(strValue.Substring(10, (strValue.Length - 1) - 10));
                                }
                                else
                                {
                                    // Only the bare form "0230" can pass isValidVersion here;
                                    // dropping the leading character gives "230".
                                    setVersion(strValue.Substring(1, strValue.Length - 1));
                                }
                            }
                            else
                            {
                                // An unrecognised value is still stored, uppercased and cut the
                                // same way when longer than 10 characters, so the bad text shows
                                // in the log.
                                pcd.PCDDescriptorVersion = (strValue.Length > 10 ? strValue.Substring(10, (strValue.Length - 1) - 10) : strValue).ToUpper();
                                logger.Log(Level.Severe, "version = " + pcd.PCDDescriptorVersion + ", It is not a valid version string");
                            }
                        }
                    }
                }
            }
            else if (n > 1)
            {
                pcd.PCDDescriptorVersion = "InvalidVersion";
                logger.Log(Level.Severe, "more than one version description");
            }
        }

        private static void setVersion(string version)
        {
            // Values not listed leave the current version unchanged.
            if (version == "200")
            {
                pcd.PCDDescriptorVersion = "200";
            }
            else if (version == "229")
            {
                pcd.PCDDescriptorVersion = "229";
            }
            else if (version == "230")
            {
                pcd.PCDDescriptorVersion = "230";
            }
            else if (version == "230X" || version == "230x")
            {
                pcd.PCDDescriptorVersion = "230X";
            }
            else if (version == "231")
            {
                pcd.PCDDescriptorVersion = "231";
            }
        }

        private static string rearrangeVersion(string version)
        {
            // Removes spaces and tabs anywhere in the value, e.g. version = "0230" becomes
            // version="0230", so the exact comparisons in isValidVersion can match.
            string[] str = version.Split(new char[] { ' ', '\t' });
            version = string.Empty;
            for (int i = 0; i < str.Length; i++)
            {
                str[i] = str[i].Trim();
                version += str[i];
            }
            return version;
        }

        /// <summary>
        /// This method will allow us to know how many version descriptions are present in an
        /// xml descriptor
        /// </summary>
        /// <param name="fsXmlFile">the descriptor to be parsed.</param>
        private static int versionNumber(Stream fsXmlFile)
        {
            int n = 0;
            XmlTextReader xmlDoc = new XmlTextReader(fsXmlFile);
            xmlDoc.XmlResolver = null;
            try
            {
                while (xmlDoc.Read()) {
                    // The <?xml ...?> declaration is reported as XmlDeclaration, not
                    // ProcessingInstruction, so it is not counted. GetAttribute returns null on
                    // non-element nodes.
                    if (xmlDoc.NodeType == XmlNodeType.ProcessingInstruction ||
                        xmlDoc.GetAttribute("pcdDescriptor") != null )
                    {
                        n++;

                    }
                }
            }
            catch(Exception)
            {
                pcd.PCDDescriptorVersion = "InvalidVersion";
                // Returning 10 sends getVersion into its n > 1 branch, so any parse failure ends
                // as "InvalidVersion".
                return 10;

            }
            return n;
        }

        /// <summary>
        /// Method that will tell us whether a string is a valid version for our import descriptor or not.
        /// </summary>
        /// <param name="version">the version to be checked, it uses lower format</param>
        /// <returns>true if the string is a valid version and false in any other case</returns>
        private static bool isValidVersion(string version)
        {
            bool isValid = false;

            if (version == null)
                return isValid;

            version = version.ToLower();

            // Comparison is on the lowercased, whitespace-free text, so VERSION="0230X" matches
            // the "0230x" entry.
            if (version == "version=\"0229\"" ||
                version == "version=\"0230\"" ||
                version == "version=\"0230x\"" ||
                version == "version=\"0200\"" ||
                version == "0230")
            {
                isValid = true;
            }

            return isValid;
        }

        /// <summary>
        /// This is the method that will be called every time there is an error
        /// while validating an XML file against a certain schema.
        /// </summary>
        /// <param name="sender">XmlValidatingReader</param>
        /// <param name="args">Message of the error while validating</param>
        private static void ValidationHandler(object sender, ValidationEventArgs args)
        {
            if (logger != null)
                logger.Log(Level.Warning, "Error validating XML descriptor: Severity: " + args.Severity.ToString()+ " Message : " + args.Message);
            
            // This flag is static and shared by every Validate call. Each call resets it before
            // reading, so it holds one result at a time.
            validationErrors = true;
        }

        /// <summary>
        /// This Method should be used to save any PackageElement into the disc as a xml file
        /// </summary>
        /// <param name="package">The package container element that will be saved</param>
        /// <param name="fileName">The name of the file to be created</param>
        public static void SavePackage(PackageElement package, String fileName)
        {
            XmlTextWriter writer=null;
            try
            {
              // A descriptor read as 229 or 200 is saved as 230. This changes the shared version
              // value, so it stays 230 after the save returns.
              if(pcd.PCDDescriptorVersion=="229" || pcd.PCDDescriptorVersion=="200")
              { 
                  pcd.PCDDescriptorVersion="230";
              }
                 
              writer = new XmlTextWriter(fileName, System.Text.Encoding.UTF8);
              writer.Formatting = Formatting.Indented;
              XmlPackageWriter.Write(package, writer);
              writer.Flush();
              writer.Close();
            } catch (Exception ex)
            {
                // The writer is null when its constructor threw, e.g. for an unwritable path.
                if(writer!=null)
                {
                    writer.Close();
                }
              logger.Log(Level.Severe, "An error ocurred while saving the XML Descriptor in file " + fileName, ex);
              // Callers see only PackageConversionException; the original error is kept as the
              // inner exception.
              throw new PackageConversionException("The package could not be saved, error message: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// This method should be used to load an PackageElement object from an xml string representing an descriptor
        /// </summary>
        /// <param name="xml">XML string representing an import/export descriptor</param>
        /// <returns>an instance of the PackageElement root-container for all the elements</returns>
        public static PackageElement LoadPackageFromXml(String xml)
        {
            XmlTextReader xmlReader = new XmlTextReader(new StringReader(xml));
            // With no resolver, external DTDs and entities are not fetched while loading.
            xmlReader.XmlResolver = null;
            return XmlPackageReader.Load(xmlReader);
        }

        /// <summary>
        /// This method should be used to load an PackageElement object from an xml file representing an descriptor
        /// </summary>
        /// <param name="fsXmlFile">The stream that contains the descriptor to be loaded to the apps memmory</param>
        /// <returns>an instance of the PackageElement root-container for all the elements</returns>
        public static PackageElement LoadPackage(Stream fsXmlFile)
        {
            fsXmlFile.Position = 0;
            getVersion(fsXmlFile);
            // getVersion leaves the stream at its end; without this reset ReadToEnd would return
            // an empty string.
            fsXmlFile.Position = 0;

            // Closing the StreamReader also closes the caller's stream, so it cannot be reused
            // after loading.
            StreamReader file = new StreamReader(fsXmlFile);
            String xml = file.ReadToEnd();
            file.Close();

            return LoadPackageFromXml(xml);
        }

        /// <summary>
        /// Method that given the file path to an xml schema definition will validate if the xml given
        /// as a parameter validate against the schema
        /// </summary>
        /// <param name="xml">The xml to test</param>
        /// <param name="schemaPath">The full path as an url to the xml schema file</param>
        /// <returns>if the xml validates or not</returns>
        public static bool Validate(String xml, String schemaPath)
        {
            logger.Log(Level.Fine, "Validating XML");

            XmlTextReader schemaReader = null;
            XmlSchemaCollection schema = null;
            try {
                schemaReader = new XmlTextReader(schemaPath);
                schema = new XmlSchemaCollection();
                schema.Add(String.Empty, schemaReader);

                // The string is parsed as the document itself, not as a path.
                using (XmlValidatingReader reader = new XmlValidatingReader(xml, XmlNodeType.Document, null)) 
                {
                    reader.XmlResolver = new System.Xml.Resolvers.XmlPreloadedResolver(System.Xml.Resolvers.XmlKnownDtds.None); // resolves nothing; with a null resolver the validator skips the schemas
                    reader.Schemas.Add(schema);
                    reader.ValidationType = ValidationType.Schema;
                    reader.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);
                    // Reset only after the handler is attached. A schema load failure above is
                    // caught and still reports false.
                    validationErrors = false;

                    while (reader.Read());
                }
            } catch (System.Exception) {
                // Malformed XML or an unreadable schema makes the result false, the same as a
                // schema violation.
                validationErrors = true;
            } finally {
                if (schemaReader != null)
                    schemaReader.Close();

            }

            return !validationErrors;
        }
        public static bool Validate(XmlReader reader, String schemaPath)
        {
            XmlTextReader schemaReader = null;
            XmlSchemaCollection schema = null;
            XmlValidatingReader validatingReader = null;
            try
            {
                schemaReader = new XmlTextReader(schemaPath);
                schema = new XmlSchemaCollection();
                schema.Add(String.Empty, schemaReader);
                validatingReader = new XmlValidatingReader(reader);
                validatingReader.XmlResolver = new System.Xml.Resolvers.XmlPreloadedResolver(System.Xml.Resolvers.XmlKnownDtds.None); // resolves nothing; with a null resolver the validator skips the schemas
                validatingReader.Schemas.Add(schema);
                validatingReader.ValidationType = ValidationType.Schema;
                validatingReader.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);
                validationErrors = false;

                while (validatingReader.Read());
                validatingReader.Close();
            }
            catch (System.Exception ex)
            {
                logger.Log(Level.Warning, "An error ocurred while validating the XML Descriptor", ex);
                validationErrors = true;
            }
            finally
            {
                if (schemaReader != null)
                    schemaReader.Close();
            }

            return !validationErrors;
        }

        /// <summary>
        /// Method that given an xml element it will return an xml representation of it including its all
        /// child elements.
        /// </summary>
        /// <param name="element">The element that will be converted to xml.</param>
        /// <returns>the serialized representation of xml of this element.</returns>
        public static String GetXml(IElement element)
        {
            string xml = null;
            try
            {
                StringBuilder b = new StringBuilder();
                XmlTextWriter w = new XmlTextWriter(new StringWriter(b));
                XmlPackageWriter.writeElement(element, w);
                // Close flushes the writer into the StringBuilder; reading b before this could
                // return partial output.
                w.Close();
                xml = b.ToString();


            }
            catch (System.Exception ex)
            {
                throw new PackageConversionException("An error ocurred while converting the element to xml: " + ex.Message, ex);
            }
            return xml;
        }
    }
}
