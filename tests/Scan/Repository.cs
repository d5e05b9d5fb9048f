using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Program.Tests.CoreOffline;

namespace Program.Tests.Scan
{
    /// <summary>
    /// A local repository as Update Retriever leaves one: a folder per package with its descriptor (signed by a publisher
    /// the test trusts), installer and other files, listed in database.xml for the machine type 20XW on Windows 10 in English.
    /// </summary>
    sealed class Repository : IDisposable
    {
        const string Schema =
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='Database'><xs:complexType>" +
            "<xs:sequence><xs:element name='Package' minOccurs='0' maxOccurs='unbounded'><xs:complexType><xs:sequence>" +
            "<xs:any processContents='skip' maxOccurs='unbounded'/></xs:sequence><xs:anyAttribute processContents='skip'/>" +
            "</xs:complexType></xs:element></xs:sequence><xs:attribute name='version' type='xs:int'/></xs:complexType></xs:element></xs:schema>";

        public readonly string Folder = ProgramStart.NewFolder();
        readonly TrustedSigner signer = new TrustedSigner();
        readonly SortedDictionary<string, string> packages = new SortedDictionary<string, string>();

        public static string Sha256(byte[] content)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "");
        }

        /// <summary>
        /// The package's signed descriptor (its rules as XML) naming its installer and the given external files, the files
        /// written into folder; crc, when given, is the external files' CRC in the descriptor in place of their own.
        /// installerName names an installer the test put into folder (else "id.cmd" is written); reboot is the package's
        /// reboot type, docs its Readmes and Licenses elements, severity its Severity type (no Severity element when null).
        /// </summary>
        public string Descriptor(string folder, string id, string rules, IDictionary<string, string> externals = null, string crc = null,
            string installerName = null, string reboot = "NONE", string docs = "", string severity = "Critical")
        {
            Directory.CreateDirectory(folder);
            byte[] installer = Encoding.UTF8.GetBytes("echo " + id);
            if (installerName == null)
                File.WriteAllBytes(Path.Combine(folder, installerName = id + ".cmd"), installer);
            else
                installer = File.ReadAllBytes(Path.Combine(folder, installerName));
            string files = "";
            foreach (KeyValuePair<string, string> file in externals ?? new Dictionary<string, string>())
            {
                byte[] content = Encoding.UTF8.GetBytes(file.Value);
                File.WriteAllBytes(Path.Combine(folder, file.Key), content);
                files += "<File name=\"" + file.Key + "\" crc=\"" + (crc ?? Sha256(content)) + "\" size=\"" + content.Length + "\"/>";
            }
            return signer.Sign("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Package id=\"" + id + "\" name=\"" + id.ToUpperInvariant()
                + "\" version=\"1.0.0.0\"><Title default=\"EN\"><Desc id=\"EN\">" + id + " update</Desc></Title><ReleaseDate>2026-11-02</ReleaseDate><Vendor>Evritra</Vendor><DiskSpaceNeeded>40</DiskSpaceNeeded>" + (severity == null ? "" : "<Severity type=\"" + severity + "\"/>")
                + "<Reboot type=\"" + reboot + "\"/><PackageType type=\"DRIVER\"/>" + rules + "<Files><Installers><File name=\"" + installerName + "\" crc=\""
                + Sha256(installer) + "\" size=\"" + installer.Length + "\"/></Installers>" + docs
                + (files.Length > 0 ? "<Externals>" + files + "</Externals>" : "") + "</Files></Package>");
        }

        /// <summary>Adds the package to the repository's folder and database.</summary>
        public void Add(string id, string rules, IDictionary<string, string> externals = null, string crc = null,
            string installerName = null, string reboot = "NONE", string docs = "", string severity = "Critical")
        {
            File.WriteAllText(Path.Combine(Folder, id, id + ".xml"), Descriptor(Path.Combine(Folder, id), id, rules, externals, crc, installerName, reboot, docs, severity));
            packages[id] = "<Package name='" + id + "' description='" + id + " update'><Version>1.0.0.0</Version><Size>1024</Size>"
                + "<LocalPath>\\" + id + "\\" + id + ".xml</LocalPath><FileName>" + id + ".xml</FileName><Status>Active</Status>"
                + "<SystemCompatibility><System mtm='20XW' os='Windows 10' oslang='EN'/></SystemCompatibility></Package>";
            WriteDatabase();
        }

        public void Remove(string id)
        {
            Directory.Delete(Path.Combine(Folder, id), true);
            packages.Remove(id);
            WriteDatabase();
        }

        void WriteDatabase()
        {
            File.WriteAllText(Path.Combine(Folder, "database.xml"), "<Database version='301'>" + string.Concat(packages.Values) + "</Database>");
            File.WriteAllText(Path.Combine(Folder, "database.xsd"), Schema);
        }

        public void Dispose()
        {
            signer.Dispose();
        }
    }
}
