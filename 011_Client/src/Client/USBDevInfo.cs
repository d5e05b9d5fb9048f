/*
 * Detects a USB-attached dock and exposes its identity (machine type, VID/PID, firmware version,
 * serial, MAC address) through a lazily created shared instance. Refresh drives the flow. It runs
 * a PowerShell script from the resources folder, enumerates USB hubs and controller-attached
 * devices through WMI, and keeps the ones whose device ID matches a supported-dock identifier.
 * Those are tracked across calls in AvailableDocks. The first tracked dock is then matched against
 * the supported-docks JSON list to fill devInfo, including a MAC address found by pairing network
 * adapters with the dock's USB controller. That list is downloaded and parsed at most once per
 * process. Clear resets devInfo whenever no dock is found or an error occurs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Usb;
using Common.telrevex_util;
using Evritra.CertificateValidation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tvsu.Util.Log;

namespace Tvsu.Util
{
    /// <summary>
    /// Holds the state of one detected dock; callers normally reach it through Instance, so the
    /// devInfo and AvailableDocks state is shared by everyone using that instance.
    /// </summary>
    public class USBDevInfo
    {
        private const string OFF_DMC = "Off_DMC.ps1";
        private const string ON_DMC = "On_DMC.ps1";
        private const Int32 TIMEOUTSCRIPT = 60000;
        /// <summary>
        /// Relative to the folder of the loaded assembly; ToggleDMCStatus combines it with that
        /// folder to locate both scripts.
        /// </summary>
        private const string RESOURCES_DMC = @"resources\DMC_PM";
        /// <summary>
        /// Relative to the Windows folder; ToggleDMCStatus prefixes it with SpecialFolder.Windows.
        /// </summary>
        public const string PowerShellPath = @"system32\WindowsPowerShell\v1.0\powershell.exe";
        
        private static TvsuLogger logger = TvsuLogger.Instance;
        /// <summary>
        /// Chosen once when the type is initialized, from an environment check; the same check also
        /// picks the local file name below, so URL and cache file always agree.
        /// </summary>
        private static string _SupportedDocksURL = Telrevex.Util.EnvironmentUtilities.IsVantageLEInstalled() ? Tvsu.Environment.EnvironmentManager.Instance.CommercialSupportedDocksURL :Tvsu.Environment.EnvironmentManager.Instance.SupportedDocksURL;
        /// <summary>
        /// Local cache of the downloaded supported-docks list; DownloadSupportedDocsJsonFile
        /// replaces it and GetSupportedDocks parses it.
        /// </summary>
        private static string _SupportedDocksPath = Tvsu.Environment.EnvironmentManager.GetAppDataFolder()
            + (Telrevex.Util.EnvironmentUtilities.IsVantageLEInstalled() ? @"session\dm_supported_docks.json" : @"session\supported_docks.json");

        /// <summary>
        /// Backing record for every dock property below; GetBcdDeviceAndProductName and
        /// GetDockInformationByDeviceId write it, and Clear resets it.
        /// </summary>
        private DllImportWrapper.DEVINFO devInfo;

        /// <summary>
        /// Backed by a Lazy with default thread safety, so the constructor runs once, on first
        /// access, even with concurrent callers.
        /// </summary>
        public static USBDevInfo Instance { get { return instance.Value; } }

        /// <summary>
        /// Gate for the getters below: while it is false they return an empty string instead of
        /// devInfo values. Clear sets it to false, and the public setter lets callers change it.
        /// </summary>
        public bool IsDockFound { get; set; }


        public string ProductName { get; set; }

        public string MachineType
        {
            get
            {
                // devInfo.product holds the machine_type from the supported-docks list after
                // GetDockInformationByDeviceId runs, which overwrites the device name
                // GetBcdDeviceAndProductName may have put there earlier in the same Refresh.
                if (IsDockFound)
                {
                    return devInfo.product;
                }
                else
                {
                    return "";
                }
  
            }
        }

        public string PID
        {
            get
            {
                if (IsDockFound)
                {
                    // Uppercase hex with no padding, e.g. 4660 becomes "1234".
                    return devInfo.idProduct.ToString("X");
                }
                else
                {
                    return "";
                }


            }
        }
        public string VID
        {
            get
            {
                if (IsDockFound)
                {
                    return devInfo.idVendor.ToString("X");
                }
                else
                {
                    return "";
                }


            }
        }

        public string FWVersion
        {
            get
            {
                string version = "";
                if (IsDockFound)
                {
                    try
                    {
                        // The BCD revision is rendered in hex and dotted from the right: 4660
                        // (0x1234) gives "1234", then a dot before the digit at index 2 gives
                        // "12.34", then one at index 1 gives "1.2.34". Working right to left keeps
                        // the earlier insert positions valid. Strings of one or two digits get no
                        // dot, e.g. 0 stays "0".
                        version = devInfo.bcdDevice.ToString("X");

                        for (int i = version.Length - 1; i > 1; i--)
                        {
                            version = version.Insert(i - 1, ".");
                        }

                        return version ?? "";
                    }
                    catch
                    {

                    }
                    // Any exception during formatting is swallowed, and whatever string was built
                    // so far is returned.
                    return version;
                }
                else
                {
                    return version;
                }


            }
        }

        public string SerialNumber
        {
            get
            {
                if (IsDockFound)
                {
                    return devInfo.serialNum;
                }
                else
                {
                    return "";
                }


            }
            set
            {
                // Writes devInfo even when no dock is found; the getter still hides the value
                // until IsDockFound is true.
                devInfo.serialNum = value;
            }
        }

        public string DeviceId
        {
            get
            {
                if (IsDockFound)
                {
                    return devInfo.deviceId;
                }
                else
                {
                    return "";
                }


            }
        }

        public string PnpDeviceID
        {
            get
            {
                if (IsDockFound)
                {
                    return devInfo.pnpDeviceID;
                }
                else
                {
                    return "";
                }

            }
        }

        public string DockIdentifier
        {
            get
            {
                if (IsDockFound)
                {
                    return devInfo.dockIdentifier;
                }
                else
                {
                    return "";
                }

            }
            set
            {
                // A value set here is read by the next Refresh, which extracts VID and PID from
                // it, unless Clear has emptied it first.
                devInfo.dockIdentifier = value;
            }
        }

        public string MACAddress
        {
            get
            {
                if (IsDockFound)
                {
                    return devInfo.macAddress;
                }
                else
                {
                    return "";
                }

            }
        }

        /// <summary>
        /// Entries are anonymous objects with deviceId, pnpDeviceID and bcdDevice, held as dynamic.
        /// They persist across Refresh calls, and insertion order decides which dock is reported,
        /// since only index 0 is looked up.
        /// </summary>
        List<dynamic> AvailableDocks = new List<dynamic>() { };


        /// <summary>
        /// Reads dm-supported-docks.json beside the assembly. It keeps the machine types whose
        /// query_way is 1 and stores them comma-joined in devInfo.models, e.g. types A and B give
        /// "A,B". Any failure (missing file, bad JSON) is swallowed, so building Instance does not
        /// throw from this read.
        /// </summary>
        public USBDevInfo()
        {
            try
            {
                devInfo.models = "";
                List<DockMachineType> dockTypeList = JsonConvert.DeserializeObject<List<DockMachineType>>
                (System.IO.File.ReadAllText(System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(GetType())?.Location), @"resources\DMC_PM\dm-supported-docks.json")));
                string ids = string.Join(",", dockTypeList.Where(o => o.query_way == 1).Select(o => o.machine_type).ToList());
                devInfo.models = ids;
                Clear();
            }
            catch
            {

            }

        }

        /// <summary>
        /// Collects candidate devices in two WMI passes: first USB hubs whose Status is OK, then
        /// every Plug and Play entity associated with a USB controller. A hub can show up in both
        /// passes. Refresh's duplicate check on device ID keeps it tracked only once.
        /// </summary>
        private static List<USBDeviceInfo> GetUSBDevices()
        {
            var devices = new List<USBDeviceInfo>();

            ManagementObjectCollection collection;
            using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_USBHub WHERE Status='OK'"))
                collection = searcher.Get();


            foreach (var device in collection)
            {
                devices.Add(new USBDeviceInfo(
                    (string)device.GetPropertyValue("DeviceID"),
                    (string)device.GetPropertyValue("PNPDeviceID")
                    ));
            }

            using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_USBControllerDevice"))
                collection = searcher.Get();

            var usbDevices = collection.Cast<ManagementBaseObject>();
            foreach (var device in usbDevices)
            {
                // Dependent is a WMI object path of the form Class.DeviceID="value". Splitting at
                // '=' and trimming quotes leaves the key value, whose backslashes are still
                // doubled.
                var dependent = device.GetPropertyValue("Dependent").ToString().Split('=')[1].Trim(new[] { '"' });
                ManagementObjectSearcher usbDeviceSearcher = new ManagementObjectSearcher(
                    @"SELECT PnpDeviceID FROM Win32_PnPEntity WHERE DeviceID = '" +
                    dependent.Replace("'", @"\'") + "'");
                foreach (ManagementObject obj in usbDeviceSearcher.Get())
                {
                    // Stored with the doubled backslashes collapsed, so DeviceID matches the form
                    // the hub pass reports.
                    devices.Add(new USBDeviceInfo(
                    dependent.Replace(@"\\", @"\"),
                    obj["PnpDeviceID"].ToString()
                    ));
                }

            }


            collection.Dispose();
            return devices;
        }


        /// <summary>
        /// The same query as the first pass of GetUSBDevices, without the controller associations.
        /// </summary>
        public static List<USBDeviceInfo> GetUSBHubDevices()
        {
            var devices = new List<USBDeviceInfo>();

            ManagementObjectCollection collection;
            using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_USBHub WHERE Status='OK'"))
                collection = searcher.Get();


            foreach (var device in collection)
            {
                devices.Add(new USBDeviceInfo(
                    (string)device.GetPropertyValue("DeviceID"),
                    (string)device.GetPropertyValue("PNPDeviceID")
                    ));
            }


            collection.Dispose();
            return devices;
        }

        public bool Refresh()
        {
            logger.Info("call Refresh USBDeviceInfo");
            try
            {
                // Always runs the Off script (on defaults to false) before enumerating. Its return
                // code is not checked.
                ToggleDMCStatus();

                logger.Info("getting USB devices: " + IsDockFound);
                // Filters on the full device ID, using the substring matching in
                // DeviceIsASupportedDock.
                List<USBDeviceInfo> deviceCS = GetUSBDevices().Where(x => DeviceIsASupportedDock(x.DeviceID.ToString())).ToList();


                logger.Info("Device product: " + string.Join(",", deviceCS.Select(y => y.DeviceID.ToString()).ToArray()));
                
                if (!string.IsNullOrEmpty(devInfo.dockIdentifier))
                {
                    // Takes the four characters after each marker. If a marker is absent, IndexOf
                    // returns -1, so the substring starts at index 3. A string too short to cut
                    // throws and lands in the outer catch, which clears the state. After Clear the
                    // identifier is empty and this block is skipped.
                    string vid = devInfo.dockIdentifier.Substring(devInfo.dockIdentifier.IndexOf("VID_") + 4, 4);
                    string pid = devInfo.dockIdentifier.Substring(devInfo.dockIdentifier.IndexOf("PID_") + 4, 4);
                    GetBcdDeviceAndProductName(vid, pid);
                }


                logger.Info("Dock found usb cs: " + IsDockFound);

                // Drops tracked docks that are no longer enumerated. The loop walks a copy because
                // RemoveAll changes the list. RemoveAll removes every entry whose ID contains the
                // missing one.
                if (AvailableDocks.Count > 0)
                {
                    logger.Info("Available Docks list count > 0: ");
                    foreach (dynamic dockMachine in AvailableDocks.ToList())
                    {
                        if (!(deviceCS.Select(x => x.DeviceID).ToList().Contains(dockMachine.deviceId)))
                        {
                            
                                logger.Info("disconnect dock: " + dockMachine.deviceId);
                                AvailableDocks.RemoveAll(deviceInfo => (Convert.ToString(deviceInfo.deviceId).Contains(dockMachine.deviceId)));
                            
                        }
                    }
                }


                if (IsDockFound)
                {
                    foreach (USBDeviceInfo deviceInfo in deviceCS.ToList())
                    {
                        // Adds a device only if neither its ID nor the current devInfo.bcdDevice
                        // is already tracked. Since bcdDevice is a single shared value, two new
                        // docks in one pass get only the first added. For example, with bcdDevice
                        // 256, the first gets tagged 256 and the second is skipped because 256 is
                        // already present.
                        if ((!(AvailableDocks.Select(x => x.deviceId).Contains(deviceInfo.DeviceID)) && (!(AvailableDocks.Select(x => x.bcdDevice).Contains(devInfo.bcdDevice)))))
                        {
                            logger.Info("Add dock to list: " + deviceInfo.DeviceID + " " + devInfo.bcdDevice.ToString());
                            var deviceData = new { deviceId = deviceInfo.DeviceID, pnpDeviceID = deviceInfo.PnpDeviceID, bcdDevice = devInfo.bcdDevice };
                            AvailableDocks.Add(deviceData);
                        }
                    }
                }

                if (AvailableDocks.Count > 0)
                {
                    logger.Info("GetDockInformationByDeviceId: " + AvailableDocks[0].deviceId + " - " + AvailableDocks[0].bcdDevice);
                    // Only the first tracked dock is ever resolved into devInfo.
                    GetDockInformationByDeviceId(AvailableDocks[0]);
                }


                logger.Info("Dock devInfo product: " + ProductName);
                logger.Info("Dock devInfo firmware version: " + FWVersion);

                if (!IsDockFound)
                {
                    // Resets devInfo even when GetDockInformationByDeviceId just filled it, so a
                    // false IsDockFound always leaves the getters empty.
                    Clear();
                }


                return IsDockFound;
            }
            catch (Exception ex)
            {
                logger.Info("Exception dock: " + ex.Message);
                Clear();
                return false;
            }

        }
        /// <summary>
        /// Runs the WinRT lookups on the thread pool and blocks on Wait, so the awaits never need
        /// the caller's synchronization context. vid and pid are parsed as hex, and an invalid
        /// string throws inside the try and is only logged. The first matching device that opens
        /// supplies the revision and name. result stays false if none opens.
        /// </summary>
        private bool GetBcdDeviceAndProductName(string vid, string pid)
        {
            bool result = false;
            Task.Run(async () =>
             {
                 try
                 {
                     DeviceInformationCollection devices = await DeviceInformation.FindAllAsync(UsbDevice.GetDeviceSelector(Convert.ToUInt32(vid, 16), Convert.ToUInt32(pid, 16)));
                     if (devices.Count > 0)
                     {
                         foreach (var device in devices)
                         {
                             var usbDev = await UsbDevice.FromIdAsync(device.Id);
                             if (usbDev != null)
                             {
                                 devInfo.bcdDevice = (int)usbDev.DeviceDescriptor.BcdDeviceRevision;
                                 devInfo.product = device.Name;
                                 result = true;
                                 break;
                             }
                         }
                     }
                     else
                     {
                         logger.Info("GetBcdDeviceAndProductName - Cannot find device: VID_" + vid + "&PID_" + pid);
                     }
                 }
                 catch (Exception ex)
                 {
                     logger.Info("Exception GetBcdDevice: " + ex.Message);
                 }


             }).Wait();
            return result;
        }


        /// <summary>
        /// Resolves a tracked AvailableDocks entry against the supported list. A dock_identifier
        /// may hold several IDs separated by '/', e.g. "A/B" matches any device ID containing A or
        /// B. The first matching entry wins, and without a match devInfo is left unchanged.
        /// </summary>
        private void GetDockInformationByDeviceId(dynamic deviceInfo)
        {
            List<dynamic> availableDockInfoList = GetLocalListSupportedDocks();
            dynamic currentDockInformation = null;

            bool deviceInfoFound = false;
            foreach (dynamic dockInfo in availableDockInfoList)
            {
                string[] dockIds = Convert.ToString(dockInfo.dock_identifier).Split('/');
                if (dockIds.Any(dockId => deviceInfo.deviceId.Contains(dockId)))
                {
                    currentDockInformation = dockInfo;
                    break;
                }
            }

            if (currentDockInformation != null)
            {
                logger.Info($"Supported dock info found {currentDockInformation.dock_identifier}");
                devInfo.product = (string)currentDockInformation.machine_type;
                devInfo.bcdDevice = Convert.ToInt32(deviceInfo.bcdDevice);
                devInfo.deviceId = Convert.ToString(deviceInfo.deviceId);
                devInfo.pnpDeviceID = (string)deviceInfo.pnpDeviceID;

                // Backslashes are doubled because the lookups compare it with WMI object paths,
                // which carry doubled backslashes.
                devInfo.macAddress = GetMacAddressById(deviceInfo.pnpDeviceID.Replace(@"\", @"\\"));
                // An entry without an identifier keeps the previous devInfo.dockIdentifier.
                if (currentDockInformation.dock_identifier != null)
                    devInfo.dockIdentifier = (string)currentDockInformation.dock_identifier;

                // Looks the name up again by machine_type, so the first entry with that type
                // supplies the name, not necessarily the entry matched above.
                ProductName =  GetDockNameFromJsonSupportedList(devInfo.product);
                logger.Info($"Supported dock name {ProductName}");
            }
        }

        /// <summary>
        /// Returns the MAC of the first network adapter found on the same USB controller as the
        /// device. It returns empty for an empty ID, an unknown controller, or no adapter. The loop
        /// returns on its first pass.
        /// </summary>
        private string GetMacAddressById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }

            string controllerId = GetUSBControllerIdOfDevice(id);
            if (!string.IsNullOrEmpty(controllerId))
            {
                foreach (var (pnpDeviceId, macAddress) in GetNetworkAdaptersOnController(controllerId))
                {
                    return macAddress;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Scans every controller association and returns the controller of the first one whose
        /// Dependent path contains the ID, or null.
        /// </summary>
        private static string GetUSBControllerIdOfDevice(string deviceId)
        {
            ManagementObjectSearcher controllerMOS = new ManagementObjectSearcher(@"SELECT * FROM Win32_USBControllerDevice");
            foreach (ManagementObject device in controllerMOS.Get())
            {
                if (device["Dependent"].ToString().Contains(deviceId))
                {
                    return GetUSBControllerId(device);
                }
            }

            return null;
        }

        private static string GetUSBControllerId(ManagementObject obj)
        {
            string ctrlId = obj["Antecedent"].ToString();
            // Antecedent has the form Class.DeviceID="value". Adding 10 skips the nine characters
            // of DeviceID= plus the opening quote, and the split stops at the closing quote. The
            // result keeps the doubled backslashes, matching the other values it is compared with.
            return ctrlId.Substring(ctrlId.IndexOf("DeviceID=") + 10).Split('"')[0];
        }

        private static List<(String, String)> GetNetworkAdaptersOnController(String usbControllerId)
        {
            var pnpDeviceIds = new List<(String, String)>();
            ManagementObjectSearcher mos =
                new ManagementObjectSearcher(
                    @"SELECT * FROM Win32_NetworkAdapter WHERE NetConnectionID IS NOT NULL AND ServiceName != 'BthPan'");
            foreach (ManagementObject obj in mos.Get())
            {
                if (obj["PNPDeviceID"] != null)
                {
                    // Doubled so it can be found inside the Dependent paths and used in the WQL
                    // literal in GetMacAddress.
                    string pnpDeviceId = obj["PNPDeviceID"].ToString().Replace(@"\", @"\\");

                    // Each adapter triggers a full scan of the controller associations, so the
                    // cost grows with adapters times associations.
                    if (IsDeviceConnectedToController(pnpDeviceId, usbControllerId))
                    {
                        string macAddress = GetMacAddress(pnpDeviceId);
                        pnpDeviceIds.Add((pnpDeviceId, macAddress));
                    }
                }
            }

            return pnpDeviceIds;
        }

        private static bool IsDeviceConnectedToController(string pnpDeviceId, string usbControllerId)
        {
            ManagementObjectSearcher controllerMOS = new ManagementObjectSearcher(@"SELECT * FROM Win32_USBControllerDevice");
            foreach (ManagementObject device in controllerMOS.Get())
            {
                if (device["Dependent"].ToString().Contains(pnpDeviceId))
                {
                    if (GetUSBControllerId(device).Equals(usbControllerId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static string GetMacAddress(string pnpDeviceId)
        {
            using (var macMOS =
                new ManagementObjectSearcher(
                    "SELECT * FROM Win32_NetworkAdapter WHERE PNPDeviceID = '" + pnpDeviceId.Replace("'", @"\'") + "'"))
            {
                foreach (ManagementObject obj in macMOS.Get())
                {
                    // Returns the first row's MACAddress, which is null if WMI reports none. It
                    // returns empty when no adapter matches.
                    string macAddress = obj["MACAddress"]?.ToString();
                    return macAddress;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The first call to GetLocalListSupportedDocks downloads and parses the list, and later
        /// calls reuse it even if the file changes. With the default Lazy mode, an exception from
        /// the factory is cached and rethrown on every access.
        /// </summary>
        private static readonly Lazy<List<dynamic>> supportedDocksList = new Lazy<List<dynamic>>(() => GetSupportedDocks());

        /// <summary>
        /// Returns 1 when the script is missing, not reported as trusted, or fails to start.
        /// Otherwise it returns PowerShell's exit code. WaitForExit has no timeout, so a hanging
        /// script blocks Refresh.
        /// </summary>
        private int ToggleDMCStatus(bool on = false)
        {
            int returnCode = 1;
            try
            {
                String dmcFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(GetType())?.Location), RESOURCES_DMC);
                String script = Path.Combine(dmcFolder, on ? ON_DMC : OFF_DMC);
                logger.Info($"Running DMC Script: {script}, ON = {on}");
                if (!string.IsNullOrEmpty(script) && File.Exists(script))
                {
                    if (FileValidator.GetTrustStatus(script) == TrustStatus.Trusted)
                    {
                        var p = new System.Diagnostics.Process();
                        var info = new System.Diagnostics.ProcessStartInfo();
                        string powershellLocation = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), PowerShellPath);
                        info.FileName = powershellLocation;
                        // Bypass and NoProfile make the run independent of local policy and
                        // profiles. NonInteractive keeps a prompt from blocking the wait.
                        info.Arguments = $"-ExecutionPolicy Bypass -NoProfile -NonInteractive -File \"{script}\"";
                        info.CreateNoWindow = true;
                        info.UseShellExecute = false;
                        // Relative paths used by the script resolve against the resources folder.
                        info.WorkingDirectory = dmcFolder;
                        p.StartInfo = info;
                        p.Start();
                        p.WaitForExit();
                        returnCode = p.ExitCode;
                    }
                }
                return returnCode;
            }
            catch (Exception ex)
            {
                logger.Info("Error running DMC Script: " + ex.Message);
                return returnCode;
            }

        }

        /// <summary>
        /// Returns the device_name of the first entry with that machine_type, or an empty string
        /// when none matches.
        /// </summary>
        private string GetDockNameFromJsonSupportedList(string dockMachineType)
        {
            string deviceName = "";
            var mySupported = GetLocalListSupportedDocks().FirstOrDefault(supported => supported.machine_type == dockMachineType);
            if (mySupported != null)
            {
                deviceName = Convert.ToString(mySupported.device_name);
            }
            return deviceName;
        }

        public bool DeviceIsASupportedDock(string deviceId)
        {
            if(String.IsNullOrEmpty(deviceId))
            {
                return false;
            }

            // Two exact IDs are accepted before the list is touched, so they never trigger the
            // download. Other IDs match when they contain any '/'-separated segment of an entry's
            // dock_identifier.
            if (deviceId == "VID_17EF&PID_A38F" || deviceId == "VID_2109&PID_8887")
            {
                return true;
            }
            
            List<dynamic> availableDockInfoList = GetLocalListSupportedDocks();
            foreach (dynamic dockInfo in availableDockInfoList)
            {
                string[] dockIds = Convert.ToString(dockInfo.dock_identifier).Split('/');
                if (dockIds.Any(dockId => deviceId.Contains(dockId)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Always attempts a fresh download first. If no file exists afterwards, the result is an
        /// empty list, and no device then matches through the list.
        /// </summary>
        private static List<dynamic> GetSupportedDocks()
        {
            DownloadSupportedDocsJsonFile();

            if (File.Exists(_SupportedDocksPath))
            {
                using (StreamReader file = File.OpenText(_SupportedDocksPath))
                using (JsonTextReader reader = new JsonTextReader(file))
                {
                    return new JsonSerializer().Deserialize<List<dynamic>>(reader);
                }
            }
            else
            {
                return new List<dynamic>() { };
            }

        }


        public static void DownloadSupportedDocsJsonFile()
        {
            // Download json file
            Telrevex.FileDownloader.FileToDownloadBean fileToDownload = new Telrevex.FileDownloader.FileToDownloadBean();
            fileToDownload.ServerPath = _SupportedDocksURL;
            fileToDownload.LocalPath = _SupportedDocksPath;

            // The existing file is copied aside and deleted so the downloader writes fresh. On
            // failure the copy is restored, and in every case the .bak is removed. The net effect
            // is a new file, the previous file, or no file if there was none before.
            string previousCopyPath = fileToDownload.LocalPath + ".bak";
            bool hasPreviousCopy = false;
            if (File.Exists(fileToDownload.LocalPath))
            {
                logger.Info("File " + fileToDownload.LocalPath + " already exists in directory. Removing file.");
                File.Copy(fileToDownload.LocalPath, previousCopyPath, true);
                hasPreviousCopy = true;
                File.Delete(fileToDownload.LocalPath);
            }

            Tvsu.FileDownloader.GeneralDownloader fileDownloader = new Tvsu.FileDownloader.GeneralDownloader();

            if (!fileDownloader.Download(fileToDownload) || fileToDownload.Status == Telrevex.FileDownloader.DownloadStatus.FAILED)
            {
                logger.Info("Failed to download Supported docks json file, fileBean.Status:" + fileToDownload.Status.ToString());
                if (hasPreviousCopy)
                {
                    File.Copy(previousCopyPath, fileToDownload.LocalPath, true);
                }
            }
            if (hasPreviousCopy)
            {
                File.Delete(previousCopyPath);
            }


        }


        /// <summary>
        /// Static and shared by all instances.
        /// </summary>
        public static List<dynamic> GetLocalListSupportedDocks()
        {
            return supportedDocksList.Value;
        }

        /// <summary>
        /// Resets every devInfo field except models. ProductName and AvailableDocks are left as
        /// they are.
        /// </summary>
        public void Clear()
        {
            IsDockFound = false;
            devInfo.bcdDevice = 0;
            devInfo.deviceId = "";
            devInfo.dockIdentifier = "";
            devInfo.idProduct = 0;
            devInfo.idVendor = 0;
            devInfo.macAddress = "";
            devInfo.manufactuer = "";
            devInfo.pnpDeviceID = "";
            devInfo.product = "";
            devInfo.serialNum = "";
            devInfo.vendor = "";

        }


        private static readonly object instanceLock = new object();

        /// <summary>
        /// Created on first access to Instance. The default Lazy mode guarantees a single
        /// construction.
        /// </summary>
        private static Lazy<USBDevInfo> instance = new Lazy<USBDevInfo>(() => new USBDevInfo());


    }
}
