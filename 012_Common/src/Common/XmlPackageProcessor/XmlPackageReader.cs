using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// Reads an XML package descriptor into a PackageElement. Values are attributes (lower camel case) and texts,
    /// lists are child elements; see XmlPackageWriter for the layout. Elements the model does not hold are skipped;
    /// a descriptor that has no Package root or holds an unknown rule raises InvalidPackageException, and
    /// PackageProcessor.LoadFromFile turns the parser's errors and values of the wrong type into it.
    /// </summary>
    public class XmlPackageReader
    {
        public static PackageElement Load(XmlReader reader)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(reader);
            XmlElement root = document.DocumentElement;
            if (root.Name != "Package")
            {
                throw new InvalidPackageException("The descriptor has no Package element");
            }
            return readPackage(root);
        }

        private static PackageElement readPackage(XmlElement element)
        {
            PackageElement package = new PackageElement();
            package.Id = attribute(element, "id");
            package.Name = attribute(element, "name");
            package.Version = attribute(element, "version");
            package.Priority = attribute(element, "priority");
            package.Hide = readBool(attribute(element, "hide"));
            package.RequireUserInteraction = readBool(attribute(element, "requireUserInteraction"));
            package.OfferOrderID = attribute(element, "offerOrderID") == null ? 0 : int.Parse(attribute(element, "offerOrderID"), CultureInfo.InvariantCulture);
            package.Comment = texts(element, "Comment");
            foreach (XmlElement child in children(element, null))
            {
                switch (child.Name)
                {
                    case "Title":
                        TitleElement title = new TitleElement();
                        title.Default = language(attribute(child, "default"));
                        ArrayList descs = new ArrayList();
                        foreach (XmlElement desc in children(child, "Desc"))
                        {
                            DescElement d = new DescElement();
                            d.Id = language(attribute(desc, "id"));
                            d.Value = desc.InnerText;
                            descs.Add(d);
                        }
                        title.Descs = (DescElement[])descs.ToArray(typeof(DescElement));
                        package.Title = title;
                        break;
                    case "Summary":
                        SummaryElement summary = new SummaryElement();
                        summary.Default = language(attribute(child, "default"));
                        summary.Descs = readTexts(child);
                        package.Summary = summary;
                        break;
                    case "RadioOption":
                        RadioOptionElement radio = new RadioOptionElement();
                        radio.Default = language(attribute(child, "default"));
                        radio.Order = attribute(child, "order") == null ? 0 : int.Parse(attribute(child, "order"), CultureInfo.InvariantCulture);
                        radio.Descs = readTexts(child);
                        if (package.OfferRadio1 == null)
                            package.OfferRadio1 = radio;
                        else
                            package.OfferRadio2 = radio;
                        break;
                    case "URL":
                        URLElement url = new URLElement();
                        url.Default = language(attribute(child, "default"));
                        url.Descs = readTexts(child);
                        package.Url = url;
                        break;
                    case "DetectVersion":
                        package.DetectVersion = readDetectVersion(child);
                        break;
                    case "Severity":
                        SeverityElement severity = new SeverityElement();
                        severity.Type = enumValue<SeverityType>(attribute(child, "type"), severity.Type);
                        severity.SeverityOverridecomment = texts(child, "Comment");
                        package.Severity = severity;
                        break;
                    case "SeverityOverride":
                        SeverityOverrideElement severityOverride = new SeverityOverrideElement();
                        severityOverride.Type = enumValue<SeverityType>(attribute(child, "type"), severityOverride.Type);
                        severityOverride.Rule = readRules(child);
                        package.SeverityOverride = severityOverride;
                        break;
                    case "Vendor":
                        package.Vendor = new VendorElement();
                        package.Vendor.VendorValue = child.InnerText;
                        break;
                    case "ExtractCommand":
                        package.ExtractCommand = new ExtractCommandElement();
                        package.ExtractCommand.Command = child.InnerText;
                        break;
                    case "ReleaseDate":
                        package.ReleaseDate = new ReleaseDateElement();
                        package.ReleaseDate.Date = readDate(child.InnerText);
                        break;
                    case "DiskSpaceNeeded":
                        package.DiskSpaceNeeded = new DiskSpaceNeededElement();
                        package.DiskSpaceNeeded.Space = long.Parse(child.InnerText.Trim(), CultureInfo.InvariantCulture);
                        break;
                    case "Reboot":
                        package.Reboot = new RebootElement();
                        package.Reboot.Type = enumValue<RebootType>(attribute(child, "type"), RebootType.NONE);
                        break;
                    case "PackageType":
                        package.PackageType = new PackageTypeElement();
                        package.PackageType.Type = enumValue<PackageType>(attribute(child, "type"), PackageType.APPLICATION);
                        break;
                    case "Brand":
                        package.Brand = new BrandElement();
                        package.Brand.Type = enumValue<Brand>(attribute(child, "type"), Brand.Legacy);
                        break;
                    case "TargetApps":
                        package.TargetApps = new TargetAppsElement();
                        break;
                    case "Preload":
                        package.Preload = new PreloadElement();
                        break;
                    case "PublishingInfo":
                        package.PublishingInfo = new PublishingInfoElement();
                        break;
                    case "Uninstall":
                        package.Uninstall = new UninstallElement();
                        break;
                    case "Install":
                        package.Install = readInstall(child);
                        break;
                    case "ManualInstall":
                        ManualInstallElement manual = new ManualInstallElement();
                        manual.Type = enumValue<ManualInstallType>(attribute(child, "type"), ManualInstallType.CMD);
                        manual.Default = language(attribute(child, "default"));
                        manual.Cmdline = readCmdlines(child);
                        package.ManualInstall = manual;
                        break;
                    case "ExtrasImages":
                        ExtrasImagesElement images = new ExtrasImagesElement();
                        images.Default = language(attribute(child, "default"));
                        images.ImageFiles = readFiles(child);
                        package.ExtrasImages = images;
                        break;
                    case "DetectInstall":
                        package.DetectInstall = new DetectInstallElement();
                        package.DetectInstall.Rule = readRules(child);
                        break;
                    case "Dependencies":
                        package.Dependencies = new DependenciesElement();
                        package.Dependencies.Rule = readRules(child);
                        break;
                    case "Files":
                        package.Files = readFilesElement(child);
                        break;
                    case "AppIcon":
                        package.AppIcon = new AppIconElement();
                        package.AppIcon.AppIcon = child.InnerText;
                        break;
                }
            }
            return package;
        }

        private static DetectVersionElement readDetectVersion(XmlElement element)
        {
            DetectVersionElement detectVersion = new DetectVersionElement();
            detectVersion.Type = enumValue<DetectVersionType>(attribute(element, "type"), DetectVersionType.DetectFileVersion);
            detectVersion.ShowFlag = attribute(element, "showFlag") == null || readBool(attribute(element, "showFlag"));
            ArrayList files = new ArrayList(), infs = new ArrayList(), registries = new ArrayList(), services = new ArrayList();
            foreach (XmlElement child in children(element, null))
            {
                switch (child.Name)
                {
                    case "FileVersion":
                        DetectVersionElement.FileVersion file = new DetectVersionElement.FileVersion();
                        file.FilePath = attribute(child, "filePath");
                        file.Version = attribute(child, "version");
                        file.Redirect = attribute(child, "redirect");
                        files.Add(file);
                        break;
                    case "InfVersion":
                        DetectVersionElement.InfVersion inf = new DetectVersionElement.InfVersion();
                        inf.PnPID = attribute(child, "pnpID");
                        inf.Version = attribute(child, "version");
                        infs.Add(inf);
                        break;
                    case "RegistryVersion":
                        DetectVersionElement.RegistryVersion registry = new DetectVersionElement.RegistryVersion();
                        registry.Key = attribute(child, "key");
                        registry.ValueName = attribute(child, "valueName");
                        registry.Version = attribute(child, "version");
                        registry.Redirect = attribute(child, "redirect");
                        registries.Add(registry);
                        break;
                    case "ServiceVersion":
                        DetectVersionElement.ServiceVersion service = new DetectVersionElement.ServiceVersion();
                        service.ServiceName = attribute(child, "serviceName");
                        service.Version = attribute(child, "version");
                        services.Add(service);
                        break;
                }
            }
            detectVersion.DetectFileVersion = (DetectVersionElement.FileVersion[])files.ToArray(typeof(DetectVersionElement.FileVersion));
            detectVersion.DetectInfVersion = (DetectVersionElement.InfVersion[])infs.ToArray(typeof(DetectVersionElement.InfVersion));
            detectVersion.DetectRegistryVersion = (DetectVersionElement.RegistryVersion[])registries.ToArray(typeof(DetectVersionElement.RegistryVersion));
            detectVersion.DetectServiceVersion = (DetectVersionElement.ServiceVersion[])services.ToArray(typeof(DetectVersionElement.ServiceVersion));
            return detectVersion;
        }

        private static InstallElement readInstall(XmlElement element)
        {
            InstallElement install = new InstallElement();
            install.Type = enumValue<InstallType>(attribute(element, "type"), InstallType.CMD);
            install.ReturnType = enumValue<ReturnCodeType>(attribute(element, "returnType"), ReturnCodeType.IGNORE);
            install.RC = attribute(element, "rc") ?? "";
            install.RCfailure = attribute(element, "rcFailure") ?? "";
            install.RCcancel = attribute(element, "rcCancel") ?? "";
            install.Default = language(attribute(element, "default"));
            install.Cmdline = readCmdlines(element);
            ArrayList infs = new ArrayList();
            foreach (XmlElement child in children(element, "INFCmd"))
            {
                INFCmdElement inf = new INFCmdElement();
                inf.Id = language(attribute(child, "id"));
                inf.INFfile = attribute(child, "infFile");
                inf.MFG = attribute(child, "mfg");
                inf.DeviceDesc = texts(child, "DeviceDesc");
                infs.Add(inf);
            }
            install.INFCmd = (INFCmdElement[])infs.ToArray(typeof(INFCmdElement));
            return install;
        }

        private static CmdlineElement[] readCmdlines(XmlElement element)
        {
            ArrayList cmdlines = new ArrayList();
            foreach (XmlElement child in children(element, "Cmdline"))
            {
                CmdlineElement cmdline = new CmdlineElement();
                cmdline.Id = language(attribute(child, "id"));
                cmdline.UserContext = readBool(attribute(child, "userContext"));
                cmdline.Commad = child.InnerText;
                cmdlines.Add(cmdline);
            }
            return (CmdlineElement[])cmdlines.ToArray(typeof(CmdlineElement));
        }

        private static TextElement[] readTexts(XmlElement element)
        {
            ArrayList list = new ArrayList();
            foreach (XmlElement child in children(element, "Desc"))
            {
                TextElement text = new TextElement();
                text.Id = language(attribute(child, "id"));
                text.Desc = child.InnerText;
                list.Add(text);
            }
            return (TextElement[])list.ToArray(typeof(TextElement));
        }

        private static FilesElement readFilesElement(XmlElement element)
        {
            FilesElement files = new FilesElement();
            foreach (XmlElement child in children(element, null))
            {
                switch (child.Name)
                {
                    case "Installers":
                        files.Installers = readFileList(child, FileListType.INSTALLERS);
                        break;
                    case "Readmes":
                        files.Readmes = readFileList(child, FileListType.README);
                        break;
                    case "Licenses":
                        files.Licenses = readFileList(child, FileListType.LICENSES);
                        break;
                    case "Externals":
                        files.Externals = readFileList(child, FileListType.EXTERNALS);
                        break;
                    case "AppIcons":
                        files.AppIcons = readFileList(child, FileListType.OTHER);
                        break;
                }
            }
            return files;
        }

        private static FileList readFileList(XmlElement element, FileListType type)
        {
            FileList list = new FileList(type, readFiles(element));
            list.Default = language(attribute(element, "default"));
            return list;
        }

        private static FileElement[] readFiles(XmlElement element)
        {
            ArrayList files = new ArrayList();
            foreach (XmlElement child in children(element, "File"))
            {
                FileElement file = new FileElement();
                file.Id = language(attribute(child, "id"));
                file.Name = attribute(child, "name");
                file.CRC = attribute(child, "crc");
                file.Size = attribute(child, "size") == null ? 0 : long.Parse(attribute(child, "size"), CultureInfo.InvariantCulture);
                files.Add(file);
            }
            return (FileElement[])files.ToArray(typeof(FileElement));
        }

        /// <summary>
        /// The rule of a DetectInstall, Dependencies or SeverityOverride element: its one rule, or an Or over
        /// its rules (an empty Or when it has none)
        /// </summary>
        private static IRule readRules(XmlElement element)
        {
            ArrayList rules = children(element, null);
            if (rules.Count == 1)
            {
                return readRule((XmlElement)rules[0]);
            }
            RuleElement or = new RuleElement(RuleType.Or);
            foreach (XmlElement child in rules)
            {
                or.Rules.Add(readRule(child));
            }
            return or;
        }

        private static IRule readRule(XmlElement element)
        {
            switch (element.Name)
            {
                case "And":
                case "Or":
                case "Not":
                    RuleElement rule = new RuleElement(enumValue<RuleType>(element.Name, RuleType.And));
                    foreach (XmlElement child in children(element, null))
                    {
                        rule.Rules.Add(readRule(child));
                    }
                    return rule;
                case "_AddRemovePrograms":
                    return new _AddRemoveProgramsElement { Id = texts(element, "Id") };
                case "_Bios":
                    return new _BiosElement { Level = texts(element, "Level") };
                case "_BiosDate":
                    return new _BiosDateElement { Date = Array.ConvertAll(texts(element, "Date"), readDate) };
                case "_Coreq":
                    return new _CoreqElement { Name = attribute(element, "name"), Level = attribute(element, "level"), Version = attribute(element, "version") };
                case "_CPUAddressWidth":
                    return new _CPUElement { CPUTypes = texts(element, "CPUType") };
                case "_Driver":
                    _DriverElement driver = new _DriverElement { ServiceName = attribute(element, "serviceName"), File = attribute(element, "file"),
                        HardwareID = texts(element, "HardwareID"), Level = attribute(element, "level"), Version = attribute(element, "version") };
                    driver.HasDate = attribute(element, "date") != null;
                    if (driver.HasDate)
                        driver.Date = readDate(attribute(element, "date"));
                    return driver;
                case "_EmbeddedControllerVersion":
                    return new _EmbeddedControllerVersionElement { Level = texts(element, "Level"), Version = texts(element, "Version") };
                case "_ExternalDetection":
                    return new _ExternalDetectionElement { Value = element.InnerText, RC = attribute(element, "rc") };
                case "_FileDate":
                    ArrayList dates = children(element, "Date");
                    _FileDateElement fileDate = new _FileDateElement { File = attribute(element, "file"), OperatorDT = attribute(element, "operator"),
                        Date = new DateTime[dates.Count], TimeZone = new short[dates.Count] };
                    for (int i = 0; i < dates.Count; i++)
                    {
                        fileDate.Date[i] = readDate(((XmlElement)dates[i]).InnerText);
                        string timeZone = attribute((XmlElement)dates[i], "timeZone");
                        fileDate.TimeZone[i] = timeZone == null ? (short)0 : short.Parse(timeZone, CultureInfo.InvariantCulture);
                    }
                    return fileDate;
                case "_FileVersion":
                    return new _FileVersionElement { File = attribute(element, "file"), Level = attribute(element, "level"), Version = attribute(element, "version") };
                case "_FileExists":
                    return new _FileExistsElement { File = element.InnerText };
                case "_FreeSpace":
                    return new _FreeSpaceElement { OperatorFS = attribute(element, "operator"), DiskSpace = attribute(element, "diskSpace") };
                case "_HDD":
                    return new _HDDElement { Model = attribute(element, "model"), Level = attribute(element, "level"), Version = attribute(element, "version") };
                case "_Ioctl":
                    ArrayList devices = new ArrayList();
                    foreach (XmlElement child in children(element, "Device"))
                    {
                        DeviceElement device = new DeviceElement();
                        device.Type = attribute(child, "type");
                        device.Index = attribute(child, "index") == null ? 0 : int.Parse(attribute(child, "index"), CultureInfo.InvariantCulture);
                        device.Parameter = attribute(child, "parameter");
                        devices.Add(device);
                    }
                    return new _IoctlElement { Devices = (DeviceElement[])devices.ToArray(typeof(DeviceElement)) };
                case "_MemDetect":
                    return new _MemDetectElement { OperatorMD = attribute(element, "operator"), Memory = attribute(element, "memory") };
                case "_OpticalDriveDetection":
                    return new _OpticalDriveDetectionElement { DriveType = texts(element, "DriveType"), DeviceName = texts(element, "DeviceName") };
                case "_OS":
                    return new _OSElement { OsNames = texts(element, "OS") };
                case "_OSLang":
                    return new _OSLangElement { Langs = Array.ConvertAll(texts(element, "Lang"), language) };
                case "_OSNLang":
                    return new _OSNLangElement { Langs = texts(element, "Lang") };
                case "_PnPID":
                    return new _PnPIDElement { PnPId = element.InnerText };
                case "_RegistryKey":
                    return new _RegistryKeyElement { Key = element.InnerText };
                case "_RegistryKeyValue":
                    return new _RegistryKeyValueElement { Type = enumValue<KeyType>(attribute(element, "type"), KeyType.RK_STRING),
                        Key = attribute(element, "key"), KeyName = attribute(element, "keyName"), KeyValue = attribute(element, "keyValue"),
                        Level = attribute(element, "level"), Version = attribute(element, "version") };
                case "_SupportedSystems":
                    return new _SupportedSystemsElement { System = texts(element, "System") };
                case "_SystemVendor":
                    return new _SystemVendorElement { Name = texts(element, "Name") };
                case "_WindowsBuildVersion":
                    return new _WindowsBuildVersionElement { Level = texts(element, "Level"), Version = texts(element, "Version") };
                case "_Firmware":
                    return new _FirmwareElement { Version = attribute(element, "version"), HexToDecimal = readBool(attribute(element, "hexToDecimal")),
                        HardwareIDs = texts(element, "HardwareID") };
                default:
                    throw new InvalidPackageException("Unknown rule element: " + element.Name);
            }
        }

        /// <summary>
        /// The child elements of an element, all or those of a name
        /// </summary>
        private static ArrayList children(XmlElement element, string name)
        {
            ArrayList list = new ArrayList();
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement && (name == null || node.Name == name))
                {
                    list.Add(node);
                }
            }
            return list;
        }

        private static string[] texts(XmlElement element, string name)
        {
            ArrayList list = children(element, name);
            string[] values = new string[list.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = ((XmlElement)list[i]).InnerText;
            }
            return values;
        }

        /// <summary>
        /// The value of an attribute, null when the element does not have it
        /// </summary>
        private static string attribute(XmlElement element, string name)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }

        private static bool readBool(string value)
        {
            return value != null && bool.Parse(value.Trim());
        }

        private static DateTime readDate(string value)
        {
            return DateTime.Parse(value.Trim(), CultureInfo.InvariantCulture);
        }

        private static Language language(string value)
        {
            return enumValue<Language>(value, Language.EN);
        }

        /// <summary>
        /// An enum value by its name (any case) or number; the default when there is none
        /// </summary>
        private static T enumValue<T>(string value, T defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }
            object parsed = Enum.Parse(typeof(T), value.Trim(), true);
            if (!Enum.IsDefined(typeof(T), parsed))
            {
                throw new InvalidPackageException(value + " is not a " + typeof(T).Name);
            }
            return (T)parsed;
        }
    }
}
