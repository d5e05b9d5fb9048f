using System;
using System.Text;

namespace Telrevex.Helpcenter.Quest
{
	/// <summary>
	///	Public data class Descriptor
	/// </summary>
    public class Descriptor
    {
        /// <summary>
        /// This variable indicates if the package must be shown in the dialog and also if it's neccessary show the license
        /// </summary>
        private string displayLicense = "Display";

        /// <summary>
        /// SHA256 for the Zip, only zip can indicates these properties (PKGL_FILE_SHA256 Url)
        /// </summary>
        private string sha256;

        /// <summary>
        /// It could have three values update|available|custom (Category in the download structure)
        /// </summary>
        private string category;

        /// <summary>
        /// Element File of catalog.xml
        /// </summary>
        private string fileName;

        /// <summary>
        /// Element Description of catalog.xml
        /// </summary>
        private string fileDescription;

        /// <summary>
        /// Element PkgFileVersion of catalog.xml
        /// </summary>
        private string version;

        /// <summary>
        /// Element ReleaseDate of catalog.xml
        /// </summary>
        private string releaseDate;

        /// <summary>
        /// Element Size of catalog.xml
        /// </summary>    
        private int size;

        /// <summary>
        /// ServerUrl of the Checker, not from XML
        /// </summary>
        private string serverUrl;

        /// <summary>
        /// Composse by ServerUrl and Path
        /// </summary>
        private string url;

        /// <summary>
        /// Element Mode of catalog.xml
        /// </summary>
        private string mode;

        /// <summary>
        /// Source of this package
        /// </summary>
        private string source = String.Empty;

        /// <summary>
        /// A new instance has DisplayLicense "Display", Source empty, Size 0 and every other field
        /// null.
        /// </summary>
        public Descriptor()
        {
        }

        /// <summary>
        /// Get or set the source of this package (catalog, xml, zip, etc.)
        /// </summary>
        public string Source
        {
            // Starts as an empty string, not null.
            get { return this.source; }
            set { this.source = value; }
        }

        public string FileDescription
        {
            get { return this.fileDescription; }

            set { this.fileDescription = value; }
        }

        public string FileName
        {
            get { return this.fileName; }

            set { this.fileName = value; }
        }

        public string Mode
        {
            get { return this.mode; }

            set { this.mode = value; }
        }

        public string ReleaseDate
        {
            get { return this.releaseDate; }

            set { this.releaseDate = value; }
        }

        public int Size
        {
            // Kept as int. The local repository search narrows the file length to int when filling
            // this.
            get { return this.size; }

            set { this.size = value; }
        }

        public string ServerUrl
        {
            get { return this.serverUrl; }

            set { this.serverUrl = value; }
        }

        public string Url
        {
            // The local repository search stores either a share-relative path with a leading
            // separator (folder search) or the full lowercase path (flat or subfolder search).
            get { return this.url; }

            set { this.url = value; }
        }

        public string Version
        {
            get { return this.version; }

            set { this.version = value; }
        }

        /// <summary>
        /// Get or set some information for display this package 
        /// </summary>
        public string DisplayLicense
        {
            // Defaults to "Display".
            get { return this.displayLicense; }
            set { this.displayLicense = value; }
        }

        /// <summary>
        /// Get or set SHA256 for the zip package, only zip could have a SHA256 value
        /// </summary>
        public string SHA256
        {
            get { return this.sha256; }
            set { this.sha256 = value; }
        }

        /// <summary>
        /// Get or set the Category 
        /// </summary>
        public string Category
        {
            get { return this.category; }
            set { this.category = value; }
        }

        /// <summary>
        /// Returns a string with the properties value of the instance
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Leaves out Source, DisplayLicense, SHA256 and Category. The output starts with a
            // newline, and null fields print as empty text.
            StringBuilder sb = new StringBuilder();

            sb.Append("\nFileName: " + this.FileName);
            sb.Append("\nFileDescription: " + this.FileDescription);
            sb.Append("\nMode: " + this.Mode);
            sb.Append("\nReleaseDate: " + this.ReleaseDate);
            sb.Append("\nSize: " + this.Size);
            sb.Append("\nServerUrl: " + this.ServerUrl);
            sb.Append("\nUrl: " + this.Url);
            sb.Append("\nVersion: " + this.Version);

            return sb.ToString();
        }
    }

    #region Exceptions
    /// <summary>
    /// Adds nothing beyond the message and the cause.
    /// </summary>
    public class UnknownException : Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public UnknownException()
        {
        }

        public UnknownException(string message) : base(message)
        {
        }

        public UnknownException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    public class InvalidCertificateException : Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public InvalidCertificateException()
        {
        }

        public InvalidCertificateException(string message) : base(message)
        {
        }

        public InvalidCertificateException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    public class MovedPermanentlyException : Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public MovedPermanentlyException()
        {
        }

        public MovedPermanentlyException(string message) : base(message)
        {
        }

        public MovedPermanentlyException(string message, Exception cause) : base(message, cause)
        {
        }

        /// <summary>
        /// Get or set the URL
        /// </summary>
        public string Url
        {
            // No constructor sets this, so it stays null unless the thrower assigns it after
            // construction.
            get { return this.url; }
            set { this.url = value; }
        }
        private string url;
    }

    public class MovedTemporarilyException : Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public MovedTemporarilyException()
        {
        }

        public MovedTemporarilyException(string message) : base(message)
        {
        }

        public MovedTemporarilyException(string message, Exception cause) : base(message, cause)
        {
        }

        /// <summary>
        /// Get or set the URL
        /// </summary>
        public string Url
        {
            // No constructor sets this, so it stays null unless assigned after construction.
            get { return this.url; }
            set { this.url = value; }
        }
        private string url;
    }

    public class NoResultsFoundException : Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public NoResultsFoundException()
        {
        }

        public NoResultsFoundException(string message) : base(message)
        {
        }

        public NoResultsFoundException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    public class ServiceUnavailableException : Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ServiceUnavailableException()
        {
        }

        public ServiceUnavailableException(string message) : base(message)
        {
        }

        public ServiceUnavailableException(string message, Exception cause) : base(message, cause)
        {
        }

        /// <summary>
        /// Get or set the time or retry period
        /// </summary>
        public int Time
        {
            // No constructor sets this, so it is 0 unless assigned after construction.
            get { return this.time; }
            set { this.time = value; }
        }
        private int time;
    }
    #endregion
}
