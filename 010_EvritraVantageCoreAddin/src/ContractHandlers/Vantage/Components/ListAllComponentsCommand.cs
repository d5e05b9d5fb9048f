/*
 * Builds a name-to-version map of installed components and returns it as the JSON payload. The
 * service's own version comes from the executable named in its service registry entry. Add-in
 * versions come from every AddinManifest.xml under the shared Addins folder. ImController plugin
 * and package DLL versions are added only when that service resolves to a version. A later entry
 * overwrites an earlier one with the same name, and a version that cannot be resolved is stored as
 * null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.Vantage.Components
{
    public static class ListAllComponentsCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            var dict = GetVantageServiceComponents();
            GetImcComponentsInfo(dict);
            return new Response()
            {
                Payload = SerializeUtil.ToJson<Dictionary<string, string>>(dict)
            };
        }

        private static Dictionary<string, string> GetVantageServiceComponents()
        {
            var dict = new Dictionary<string, string>
            {
                ["EvritraVantageService"] = GetServiceVersion("EvritraVantageService")?.ToString(),
            };

            var directory = new DirectoryInfo($"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\Evritra\\Vantage\\Addins");
            // No catch covers manifest enumeration or parsing in this method, so those exceptions
            // propagate out of Handle.
            foreach (var file in directory.GetFiles("AddinManifest.xml", SearchOption.AllDirectories))
            {
                var manifest = AddinManifest.FromXml(File.ReadAllText(file.FullName));
                dict[manifest.Name] = manifest.Version;
            }

            return dict;
        }

        private static void GetImcComponentsInfo(Dictionary<string, string> dict)
        {
            try
            {
                // The service version is resolved twice, once as a gate and once for the value. A
                // missing image path or missing file returns null here and skips every
                // ImController entry.
                if (GetServiceVersion("ImControllerService") == null)
                {
                    return;
                }

                dict["ImControllerService"] = GetServiceVersion("ImControllerService").ToString();

                var pluginsDirectory =
                    $"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\Evritra\\ImController\\Plugins";
                var directory = new DirectoryInfo(pluginsDirectory);

                // find plugin components.
                var files = directory.GetFiles("*Plugin.dll", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    // The key is the file name with ".dll" removed, so FooPlugin.dll becomes
                    // FooPlugin.
                    var name = file.Name.Replace(".dll", string.Empty);
                    var version = GetFileVersion(file.FullName)?.ToString();
                    dict[name] = version;
                }

                // find package components.
                files = directory.GetFiles("*Package.dll", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    var name = file.Name.Replace(".dll", string.Empty);
                    var version = GetFileVersion(file.FullName)?.ToString();
                    dict[name] = version;
                }
            }
            catch (Exception e)
            {
                // A failure here is only logged, and entries already added stay in the map.
                LogUtil.Logger.Error(e.Message);
            }
        }

        private static Version GetServiceVersion(string serviceName)
        {
            // Reads the ImagePath value from the service's registry key; the executable it names
            // supplies the version.
            var servicePath = Device.Registry.QueryValue($"HKLM\\SYSTEM\\CurrentControlSet\\Services\\{serviceName}", "ImagePath", true);
            return GetFileVersion(servicePath);
        }

        private static Version GetFileVersion(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return null;
                }
                // Expanding environment variables and stripping double quotes turns a path such as
                // "%ProgramFiles%\X\svc.exe" into a plain file path.
                filePath = Environment.ExpandEnvironmentVariables(filePath);
                filePath = filePath.Replace(@"""", string.Empty);
                if (!File.Exists(filePath))
                {
                    LogUtil.Logger.Info($@"file: {filePath} not exist.");
                    return null;
                }
                var file = FileVersionInfo.GetVersionInfo(filePath);
                LogUtil.Logger.Info($@"GetFileVersion: {filePath} version: {file.FileMajorPart}.{file.FileMinorPart}.{file.FileBuildPart}.{file.FilePrivatePart}");
                // The four file-version parts become a Version, such as 10.1.2.3. Any exception is
                // logged at info level and yields null.
                return new Version(file.FileMajorPart, file.FileMinorPart, file.FileBuildPart, file.FilePrivatePart);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("Exception while GetFileVersion: " + filePath + ", ErrMsg: " + e.Message);
            }

            return null;
        }
    }
}
