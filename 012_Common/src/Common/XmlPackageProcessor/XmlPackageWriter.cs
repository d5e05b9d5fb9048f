using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// Writes a PackageElement, or one of its elements, as the XML that XmlPackageReader reads:
    /// &lt;?pcdDescriptor version="0230"?&gt;
    /// &lt;Package id="..." name="..." version="..." hide="False" requireUserInteraction="False" offerOrderID="0"&gt;
    ///   &lt;Title default="EN"&gt;&lt;Desc id="EN"&gt;...&lt;/Desc&gt;&lt;/Title&gt; &lt;Summary&gt;, &lt;RadioOption order=".."&gt;, &lt;URL&gt; alike
    ///   &lt;DetectVersion type="DetectFileVersion"&gt;&lt;FileVersion filePath="..."/&gt;&lt;/DetectVersion&gt;
    ///   &lt;Severity type="Recommended"/&gt; &lt;SeverityOverride type="Critical"&gt;rule&lt;/SeverityOverride&gt;
    ///   &lt;Vendor&gt;, &lt;ExtractCommand&gt;, &lt;ReleaseDate&gt;yyyy-MM-dd, &lt;DiskSpaceNeeded&gt;, &lt;AppIcon&gt;: texts
    ///   &lt;Reboot type="REBOOT"/&gt; &lt;PackageType type="DRIVER"/&gt; &lt;Brand type="Legacy"/&gt;
    ///   &lt;Install type="CMD" ...&gt;&lt;Cmdline id="EN"&gt;setup.exe&lt;/Cmdline&gt;&lt;/Install&gt; &lt;ManualInstall&gt;
    ///   &lt;DetectInstall&gt;rule&lt;/DetectInstall&gt; &lt;Dependencies&gt;rule&lt;/Dependencies&gt;
    ///   &lt;Files&gt;&lt;Installers&gt;&lt;File name="..." crc="..." size=".."/&gt;&lt;/Installers&gt;...&lt;/Files&gt;
    /// &lt;/Package&gt;
    /// A rule is &lt;And&gt;, &lt;Or&gt; or &lt;Not&gt; over rules, or a detection method (&lt;_Bios&gt;, &lt;_PnPID&gt;, ...).
    /// </summary>
    public class XmlPackageWriter
    {
        public static void Write(PackageElement package, XmlWriter writer)
        {
            writer.WriteStartDocument();
            string version = PCDDescriptorVersionValue.Instance.PCDDescriptorVersion;
            if (version != null && version != "InvalidVersion")
            {
                writer.WriteProcessingInstruction("pcdDescriptor", "version=\"0" + version + "\"");
            }
            writeElement(package, writer);
            writer.WriteEndDocument();
        }

        public static void writeElement(IElement element, XmlWriter writer)
        {
            if (element == null)
            {
                return;
            }
            writer.WriteStartElement(element.ElementName);
            switch (element)
            {
                case PackageElement package:
                    writePackage(package, writer);
                    break;
                case TitleElement title:
                    attribute(writer, "default", title.Default);
                    writeElements(title.Descs, writer);
                    break;
                case DescElement desc:
                    attribute(writer, "id", desc.Id);
                    writer.WriteString(desc.Value);
                    break;
                case TextElement text:
                    attribute(writer, "id", text.Id);
                    writer.WriteString(text.Desc);
                    break;
                case SummaryElement summary:
                    attribute(writer, "default", summary.Default);
                    writeElements(summary.Descs, writer);
                    break;
                case RadioOptionElement radio:
                    attribute(writer, "default", radio.Default);
                    attribute(writer, "order", radio.Order);
                    writeElements(radio.Descs, writer);
                    break;
                case URLElement url:
                    attribute(writer, "default", url.Default);
                    writeElements(url.Descs, writer);
                    break;
                case DetectVersionElement detectVersion:
                    writeDetectVersion(detectVersion, writer);
                    break;
                case SeverityElement severity:
                    attribute(writer, "type", severity.Type);
                    texts(writer, "Comment", severity.SeverityOverridecomment);
                    break;
                case SeverityOverrideElement severityOverride:
                    attribute(writer, "type", severityOverride.Type);
                    writeElement(severityOverride.Rule, writer);
                    break;
                case VendorElement vendor:
                    writer.WriteString(vendor.VendorValue);
                    break;
                case ExtractCommandElement extract:
                    writer.WriteString(extract.Command);
                    break;
                case ReleaseDateElement releaseDate:
                    writer.WriteString(date(releaseDate.Date));
                    break;
                case DiskSpaceNeededElement diskSpace:
                    writer.WriteString(diskSpace.Space.ToString(CultureInfo.InvariantCulture));
                    break;
                case AppIconElement appIcon:
                    writer.WriteString(appIcon.AppIcon);
                    break;
                case RebootElement reboot:
                    attribute(writer, "type", reboot.Type);
                    break;
                case PackageTypeElement packageType:
                    attribute(writer, "type", packageType.Type);
                    break;
                case BrandElement brand:
                    attribute(writer, "type", brand.Type);
                    break;
                case InstallElement install:
                    attribute(writer, "type", install.Type);
                    attribute(writer, "returnType", install.ReturnType);
                    attribute(writer, "rc", install.RC);
                    attribute(writer, "rcFailure", install.RCfailure);
                    attribute(writer, "rcCancel", install.RCcancel);
                    attribute(writer, "default", install.Default);
                    writeElements(install.Cmdline, writer);
                    writeElements(install.INFCmd, writer);
                    break;
                case ManualInstallElement manual:
                    attribute(writer, "type", manual.Type);
                    attribute(writer, "default", manual.Default);
                    writeElements(manual.Cmdline, writer);
                    break;
                case CmdlineElement cmdline:
                    attribute(writer, "id", cmdline.Id);
                    attribute(writer, "userContext", cmdline.UserContext);
                    writer.WriteString(cmdline.Commad);
                    break;
                case INFCmdElement inf:
                    attribute(writer, "id", inf.Id);
                    attribute(writer, "infFile", inf.INFfile);
                    attribute(writer, "mfg", inf.MFG);
                    texts(writer, "DeviceDesc", inf.DeviceDesc);
                    break;
                case ExtrasImagesElement images:
                    attribute(writer, "default", images.Default);
                    writeElements(images.ImageFiles, writer);
                    break;
                case DetectInstallElement detectInstall:
                    writeElement(detectInstall.Rule, writer);
                    break;
                case DependenciesElement dependencies:
                    writeElement(dependencies.Rule, writer);
                    break;
                case FilesElement files:
                    writeFileList("Installers", files.Installers, writer);
                    writeFileList("Readmes", files.Readmes, writer);
                    writeFileList("Licenses", files.Licenses, writer);
                    writeFileList("Externals", files.Externals, writer);
                    writeFileList("AppIcons", files.AppIcons, writer);
                    break;
                case FileElement file:
                    attribute(writer, "id", file.Id);
                    attribute(writer, "name", file.Name);
                    attribute(writer, "crc", file.CRC);
                    attribute(writer, "size", file.Size);
                    break;
                case DeviceElement device:
                    attribute(writer, "type", device.Type);
                    attribute(writer, "index", device.Index);
                    attribute(writer, "parameter", device.Parameter);
                    break;
                case RuleElement rule:
                    foreach (IRule child in rule.Rules)
                    {
                        writeElement(child, writer);
                    }
                    break;
                case DetectionMethodElement detectionMethod:
                    writeDetectionMethod(detectionMethod, writer);
                    break;
                case TargetAppsElement _:
                case PreloadElement _:
                case PublishingInfoElement _:
                case UninstallElement _:
                    break;
                default:
                    throw new PackageConversionException("No XML for the element " + element.ElementName);
            }
            writer.WriteEndElement();
        }

        private static void writePackage(PackageElement package, XmlWriter writer)
        {
            attribute(writer, "id", package.Id);
            attribute(writer, "name", package.Name);
            attribute(writer, "version", package.Version);
            attribute(writer, "priority", package.Priority);
            attribute(writer, "hide", package.Hide);
            attribute(writer, "requireUserInteraction", package.RequireUserInteraction);
            attribute(writer, "offerOrderID", package.OfferOrderID);
            texts(writer, "Comment", package.Comment);
            IElement[] elements = { package.Title, package.Summary, package.OfferRadio1, package.OfferRadio2, package.Url,
                package.DetectVersion, package.Severity, package.SeverityOverride, package.Vendor, package.ExtractCommand,
                package.ReleaseDate, package.DiskSpaceNeeded, package.Reboot, package.PackageType, package.Brand,
                package.TargetApps, package.Preload, package.Install, package.ManualInstall, package.ExtrasImages,
                package.Uninstall, package.DetectInstall, package.Dependencies, package.Files, package.PublishingInfo,
                package.AppIcon };
            writeElements(elements, writer);
        }

        private static void writeDetectVersion(DetectVersionElement detectVersion, XmlWriter writer)
        {
            attribute(writer, "type", detectVersion.Type);
            attribute(writer, "showFlag", detectVersion.ShowFlag);
            foreach (DetectVersionElement.FileVersion file in detectVersion.DetectFileVersion)
            {
                writer.WriteStartElement("FileVersion");
                attribute(writer, "filePath", file.FilePath);
                attribute(writer, "version", file.Version);
                attribute(writer, "redirect", file.Redirect);
                writer.WriteEndElement();
            }
            foreach (DetectVersionElement.InfVersion inf in detectVersion.DetectInfVersion)
            {
                writer.WriteStartElement("InfVersion");
                attribute(writer, "pnpID", inf.PnPID);
                attribute(writer, "version", inf.Version);
                writer.WriteEndElement();
            }
            foreach (DetectVersionElement.RegistryVersion registry in detectVersion.DetectRegistryVersion)
            {
                writer.WriteStartElement("RegistryVersion");
                attribute(writer, "key", registry.Key);
                attribute(writer, "valueName", registry.ValueName);
                attribute(writer, "version", registry.Version);
                attribute(writer, "redirect", registry.Redirect);
                writer.WriteEndElement();
            }
            foreach (DetectVersionElement.ServiceVersion service in detectVersion.DetectServiceVersion)
            {
                writer.WriteStartElement("ServiceVersion");
                attribute(writer, "serviceName", service.ServiceName);
                attribute(writer, "version", service.Version);
                writer.WriteEndElement();
            }
        }

        private static void writeFileList(string name, FileList files, XmlWriter writer)
        {
            if (files == null)
            {
                return;
            }
            writer.WriteStartElement(name);
            attribute(writer, "default", files.Default);
            foreach (FileElement file in files)
            {
                writeElement(file, writer);
            }
            writer.WriteEndElement();
        }

        private static void writeDetectionMethod(DetectionMethodElement rule, XmlWriter writer)
        {
            switch (rule)
            {
                case _AddRemoveProgramsElement addRemove:
                    texts(writer, "Id", addRemove.Id);
                    break;
                case _BiosElement bios:
                    texts(writer, "Level", bios.Level);
                    break;
                case _BiosDateElement biosDate:
                    texts(writer, "Date", Array.ConvertAll(biosDate.Date, date));
                    break;
                case _CoreqElement coreq:
                    attribute(writer, "name", coreq.Name);
                    attribute(writer, "level", coreq.Level);
                    attribute(writer, "version", coreq.Version);
                    break;
                case _CPUElement cpu:
                    texts(writer, "CPUType", cpu.CPUTypes);
                    break;
                case _DriverElement driver:
                    attribute(writer, "serviceName", driver.ServiceName);
                    attribute(writer, "file", driver.File);
                    attribute(writer, "level", driver.Level);
                    attribute(writer, "version", driver.Version);
                    attribute(writer, "date", driver.HasDate ? date(driver.Date) : null);
                    texts(writer, "HardwareID", driver.HardwareID);
                    break;
                case _EmbeddedControllerVersionElement embedded:
                    texts(writer, "Level", embedded.Level);
                    texts(writer, "Version", embedded.Version);
                    break;
                case _ExternalDetectionElement external:
                    attribute(writer, "rc", external.RC);
                    writer.WriteString(external.Value);
                    break;
                case _FileDateElement fileDate:
                    attribute(writer, "file", fileDate.File);
                    attribute(writer, "operator", fileDate.OperatorDT);
                    for (int i = 0; i < fileDate.Date.Length; i++)
                    {
                        writer.WriteStartElement("Date");
                        attribute(writer, "timeZone", i < fileDate.TimeZone.Length ? fileDate.TimeZone[i] : (short)0);
                        writer.WriteString(date(fileDate.Date[i]));
                        writer.WriteEndElement();
                    }
                    break;
                case _FileVersionElement fileVersion:
                    attribute(writer, "file", fileVersion.File);
                    attribute(writer, "level", fileVersion.Level);
                    attribute(writer, "version", fileVersion.Version);
                    break;
                case _FileExistsElement fileExists:
                    writer.WriteString(fileExists.File);
                    break;
                case _FreeSpaceElement freeSpace:
                    attribute(writer, "operator", freeSpace.OperatorFS);
                    attribute(writer, "diskSpace", freeSpace.DiskSpace);
                    break;
                case _HDDElement hdd:
                    attribute(writer, "model", hdd.Model);
                    attribute(writer, "level", hdd.Level);
                    attribute(writer, "version", hdd.Version);
                    break;
                case _IoctlElement ioctl:
                    writeElements(ioctl.Devices, writer);
                    break;
                case _MemDetectElement memDetect:
                    attribute(writer, "operator", memDetect.OperatorMD);
                    attribute(writer, "memory", memDetect.Memory);
                    break;
                case _OpticalDriveDetectionElement opticalDrive:
                    texts(writer, "DriveType", opticalDrive.DriveType);
                    texts(writer, "DeviceName", opticalDrive.DeviceName);
                    break;
                case _OSElement os:
                    texts(writer, "OS", os.OsNames);
                    break;
                case _OSLangElement osLang:
                    texts(writer, "Lang", Array.ConvertAll(osLang.Langs, lang => lang.ToString()));
                    break;
                case _OSNLangElement osNLang:
                    texts(writer, "Lang", osNLang.Langs);
                    break;
                case _PnPIDElement pnpId:
                    writer.WriteString(pnpId.PnPId);
                    break;
                case _RegistryKeyElement registryKey:
                    writer.WriteString(registryKey.Key);
                    break;
                case _RegistryKeyValueElement registryValue:
                    attribute(writer, "type", registryValue.Type);
                    attribute(writer, "key", registryValue.Key);
                    attribute(writer, "keyName", registryValue.KeyName);
                    attribute(writer, "keyValue", registryValue.KeyValue);
                    attribute(writer, "level", registryValue.Level);
                    attribute(writer, "version", registryValue.Version);
                    break;
                case _SupportedSystemsElement systems:
                    texts(writer, "System", systems.System);
                    break;
                case _SystemVendorElement vendor:
                    texts(writer, "Name", vendor.Name);
                    break;
                case _WindowsBuildVersionElement build:
                    texts(writer, "Level", build.Level);
                    texts(writer, "Version", build.Version);
                    break;
                case _FirmwareElement firmware:
                    attribute(writer, "version", firmware.Version);
                    attribute(writer, "hexToDecimal", firmware.HexToDecimal);
                    texts(writer, "HardwareID", firmware.HardwareIDs);
                    break;
            }
        }

        private static void writeElements(IElement[] elements, XmlWriter writer)
        {
            foreach (IElement element in elements ?? new IElement[0])
            {
                writeElement(element, writer);
            }
        }

        private static void texts(XmlWriter writer, string name, string[] values)
        {
            foreach (string value in values ?? new string[0])
            {
                writer.WriteElementString(name, value);
            }
        }

        private static void attribute(XmlWriter writer, string name, object value)
        {
            if (value != null)
            {
                writer.WriteAttributeString(name, value is Enum ? enumName((Enum)value) : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The name declared first for an enum value (the names that the engine's versions use for one meaning share a value)
        /// </summary>
        private static string enumName(Enum value)
        {
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (value.Equals(field.GetValue(null)))
                {
                    return field.Name;
                }
            }
            return value.ToString("D");
        }

        private static string date(DateTime value)
        {
            return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
