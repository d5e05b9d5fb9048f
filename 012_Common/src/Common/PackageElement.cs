/*
 * Models one package descriptor: a flat set of typed sub-elements (title, summary, version
 * detection, severity, install data, files and more), a few scalars and a derived total download
 * size. A process-wide singleton holds the descriptor version string that every PackageElement
 * reports. Equals compares a fixed subset of the sub-elements by value. GetHashCode is built only
 * from parts of that subset, so equal packages hash alike.
 */
using Newtonsoft.Json;
using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// A lazily created, process-wide holder for the descriptor version. Setting
    /// PCDDescriptorVersion on Instance changes the value that every PackageElement sees.
    /// </summary>
    [Serializable]
    public sealed class PCDDescriptorVersionValue
    {        
        private string pcdVersion;
        private static PCDDescriptorVersionValue instance = null;
        private static readonly object locker = new object();

        public static PCDDescriptorVersionValue Instance
        {
            get
            {
                // The lock around the null check ensures only one instance is created when several
                // threads ask at once. The lock is taken on every read, not just the first.
                lock (locker)
                {
                    if (instance == null)
                    {
                        instance = new PCDDescriptorVersionValue();
                    }
                    return instance;
                }
            }
        }
        public string PCDDescriptorVersion
        {
            get { return pcdVersion; }
            set { pcdVersion = value; }
        }
    }

    [Serializable]
    public class PackageElement : IElement
    {
		/// <summary>
		/// This property has no setter and no per-instance storage. It returns the singleton's
		/// current value, or null when nothing has set it.
		/// </summary>
		public string PCDDescriptorVersion
		{
			get
			{
                PCDDescriptorVersionValue instance = PCDDescriptorVersionValue.Instance;
                if (instance.PCDDescriptorVersion != null)
                {
                    return instance.PCDDescriptorVersion;
                }
                else
                    return null;
            }
		}

        //PCD Member variables
        private string[] comment;
        private string id;
        private int offerOrderID;
        private RadioOptionElement offerRadio1, offerRadio2;
        private string priority;
        private string name;
        private string version;
        private bool hide;
        private bool _requireUserInteraction;
        private TitleElement title;
        private SummaryElement summary;
        private DetectVersionElement detectVersion;
        private SeverityElement severity;
        private SeverityOverrideElement severityOverride;
        private VendorElement vendor;
        private ExtractCommandElement extractCommand;
        private ReleaseDateElement releaseDate;
        private DiskSpaceNeededElement diskSpaceNeeded;
        private RebootElement reboot;
        private PackageTypeElement packagetype;
        private BrandElement brand;
        private TargetAppsElement targetApps;
        private PreloadElement preload;
        private InstallElement install;
		private ManualInstallElement manualInstall;
        private URLElement url;
		private ExtrasImagesElement images;
        private UninstallElement uninstall;
        private DetectInstallElement detectInstall;
        private DependenciesElement dependencies;
        private FilesElement files;
        private PublishingInfoElement publishingInfo;
		/// <summary>
		/// Starts as an empty string, unlike the other string fields, which start as null.
		/// </summary>
		private string installedVersion = String.Empty;
		AppIconElement appIcon;

		public bool Hide
		{
			get { return this.hide; }
			set { this.hide = value; }
		}

        /// <summary>
        /// This element can be used to indicate whether user interaction is required to consume this package
        /// </summary>
        public bool RequireUserInteraction
        {
            get { return _requireUserInteraction; }
            set { this._requireUserInteraction = value; }
        }

        public string Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

		public int OfferOrderID
		{
			get { return this.offerOrderID; }
			set { this.offerOrderID = value; }
		}

		public RadioOptionElement OfferRadio1
		{
			get { return this.offerRadio1; }
			set { this.offerRadio1 = value; }
		}

		public RadioOptionElement OfferRadio2
		{
			get { return this.offerRadio2; }
			set { this.offerRadio2 = value; }
		}

        public string[] Comment
        {
            get { return this.comment; }
            set { this.comment = value; }
        }

        public string Priority
        {
            get { return this.priority; }
            set { this.priority = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        public string InstalledVersion
        {
            get { return this.installedVersion; }
            set { this.installedVersion = value; }
        }

        public TitleElement Title
        {
            get { return this.title; }
            set { this.title = value; }
        }
       
        public SummaryElement Summary
        {
            get { return this.summary; }
            set { this.summary = value; }
        }

        public DetectVersionElement DetectVersion
        {
            get { return this.detectVersion; }
            set { this.detectVersion = value; }
        }

        public SeverityElement Severity
        {
            get { return this.severity; }
            set { this.severity = value; }
        }

        public SeverityOverrideElement SeverityOverride
        {
            get { return this.severityOverride; }
            set { this.severityOverride = value; }
        }

        public VendorElement Vendor
        {
            get { return this.vendor; }
            set { this.vendor = value; }
        }

        public ExtractCommandElement ExtractCommand
        {
            get { return this.extractCommand; }
            set { this.extractCommand = value; }
        }

        public ReleaseDateElement ReleaseDate
        {
            get { return releaseDate; }
            set { this.releaseDate = value; }
        }

        public DiskSpaceNeededElement DiskSpaceNeeded
        {
            get { return this.diskSpaceNeeded; }
            set { this.diskSpaceNeeded = value; }
        }

        public RebootElement Reboot
        {
            get { return this.reboot; }
            set { this.reboot = value; }
        }

        public PackageTypeElement PackageType
        {
            get { return this.packagetype; }
            set { this.packagetype = value; }
        }

        public BrandElement Brand
        {
            get { return this.brand; }
            set { this.brand = value; }
        }

        public TargetAppsElement TargetApps
        {
            get { return this.targetApps; }
            set { this.targetApps = value; }
        }

        public PreloadElement Preload
        {
            get { return this.preload; }
            set { this.preload = value; }
        }

		public URLElement Url
		{
			get { return url; }
			set { this.url = value; }
		}

		public ExtrasImagesElement ExtrasImages
		{
			get { return images; }
			set { this.images = value;  }
		}

        public InstallElement Install
        {
            get { return this.install; }
            set { this.install = value; }
        }

		public ManualInstallElement ManualInstall
		{
			get { return manualInstall; }
			set { this.manualInstall = value; }
		}

        public UninstallElement Uninstall
        {
            get { return this.uninstall; }
            set { this.uninstall = value; }
        }

        public DetectInstallElement DetectInstall
        {
            get { return this.detectInstall; }
            set { this.detectInstall = value; }
        }

        public DependenciesElement Dependencies
        {
            get { return dependencies; }
            set { this.dependencies = value;  }
        }

        public FilesElement Files
        {
            get { return this.files; }
            set { this.files = value; }
        }

        public PublishingInfoElement PublishingInfo
        {
            get { return this.publishingInfo; }
            set { this.publishingInfo = value; }
        }

		public AppIconElement AppIcon
		{
			get { return appIcon; }
			set { this.appIcon = value; }
		}

		/// <summary>
		/// Sums FileElement.Size over Files.Installers. For example, installers of 1000 and 2500
		/// give 3500, and a null Installers list gives 0. Files itself must be set, because
		/// Files.Installers is read without a null check.
		/// </summary>
		public long DownloadSize
		{
			get
			{
				// Need to sum the size of all files
				long downloadSize = 0;
                if (Files.Installers != null)
                {
                    foreach (FileElement file in Files.Installers)
                    {
                        downloadSize += file.Size;
                    }
                }
				return downloadSize;
			}
		}

        /// <summary>
        /// A public field outside Equals and GetHashCode, so it has no effect on equality.
        /// </summary>
        public bool compatiblePackage = false;

		/// <summary>
		/// Compares 18 sub-elements with static Object.Equals, so two nulls match and null against
		/// non-null does not. The first mismatch ends the check. Id, Name, Version, Priority, Hide,
		/// Comment, InstalledVersion, OfferOrderID, both radio options, Reboot, PackageType, Brand,
		/// ManualInstall, ExtrasImages, AppIcon and RequireUserInteraction are not compared.
		/// </summary>
		public override bool Equals(Object obj)
        {
            PackageElement opkg = obj as PackageElement;
            bool identical = false;
            if (opkg != null)
            {
                identical = Object.Equals(this.Title, opkg.Title) &&
                    Object.Equals(this.DetectVersion, opkg.DetectVersion) &&
                    Object.Equals(this.Summary, opkg.Summary) &&
                    Object.Equals(this.severity, opkg.severity) &&
                    Object.Equals(this.SeverityOverride, opkg.SeverityOverride) &&
                    Object.Equals(this.ExtractCommand, opkg.ExtractCommand) &&
                    Object.Equals(this.Vendor, opkg.Vendor) &&
                    Object.Equals(this.ReleaseDate, opkg.ReleaseDate) &&
                    Object.Equals(this.Preload, opkg.Preload) &&
                    Object.Equals(this.DiskSpaceNeeded, opkg.DiskSpaceNeeded) &&
                    Object.Equals(this.TargetApps, opkg.TargetApps) &&
                    Object.Equals(this.Install, opkg.Install) &&
                    Object.Equals(this.Url, opkg.Url) &&
                    Object.Equals(this.Uninstall, opkg.Uninstall) &&
                    Object.Equals(this.DetectInstall, opkg.DetectInstall) &&
                    Object.Equals(this.Dependencies, opkg.Dependencies) &&
                    Object.Equals(this.Files, opkg.Files) &&
                    Object.Equals(this.PublishingInfo, opkg.PublishingInfo);
            }
            return identical;
        }

		/// <summary>
		/// Returns a string of Xml for the package element
		/// </summary>
		/// <returns> Xml representation of the package</returns>
		public override string ToString()
		{
			return XmlEngine.GetXml(this);
		}

        /// <summary>
        /// Returns a hash code built from elements compared by Equals.
        /// </summary>
        /// <returns>hash code of the object</returns>
		public override int GetHashCode()
		{
			// Mixes only Title.Default and DetectVersion.Type, which the TitleElement and
			// DetectVersionElement Equals methods require to be equal, so packages that compare
			// equal get the same hash. The hash starts at 17 and is multiplied by 31 at each step;
			// with both parts null the result is 17*31*31 = 16337. The unchecked block makes
			// overflow wrap even when the project enables overflow checking.
			unchecked
			{
				int hash = 17;
				hash = hash * 31 + (this.Title != null ? this.Title.Default.GetHashCode() : 0);
				hash = hash * 31 + (this.DetectVersion != null ? this.DetectVersion.Type.GetHashCode() : 0);
				return hash;
			}
		}

		/// <summary>
		/// A constant name, so every instance reports "Package".
		/// </summary>
		public string ElementName
		{
			get { return "Package"; }
		}
    }
}
