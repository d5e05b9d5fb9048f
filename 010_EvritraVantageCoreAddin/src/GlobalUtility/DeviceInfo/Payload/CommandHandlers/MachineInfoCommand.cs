/*
 * Gathers a snapshot of the machine from the Device accessors and returns it as a JSON payload. It
 * covers SMBIOS BIOS and memory data, the processor, the operating system, the machine name and
 * two registry identifiers. GetMachineInfo builds a new MachineInfo on each call, and Handle only
 * wraps its serialized form. The request payload and progress callback are not read.
 */
using System.Collections.Generic;
using Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using System.Globalization;
using System;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    internal static class MachineInfoCommand
    {
        #region Public Methods
        public static Response Handle(string payload, System.Action<Response> progresscallback)
        {
            return new Response
            {
                Payload = GetMachineInfo().ToJson()
            };
        }

        public static MachineInfo GetMachineInfo()
        {
            var info = new MachineInfo();

            var smb = Device.Smbios;
            
            // Manufacturer is upper-cased, and Brand and EnclosureType are lower-cased, all with
            // the invariant culture, so their casing does not depend on the user's locale.
            info.Bios = new BiosInfo()
            {
                BiosDate = smb.BiosDate,
                BiosVersion = smb.BiosVersion,
                EcVersion = smb.EcVersion,
                Manufacturer = smb.Manufacturer.ToUpperInvariant(),
                Sku = smb.Sku,
                Mtm = smb.Mtm,
                Mt = smb.Mt,
                Family = smb.Family,
                Brand = smb.Brand.ToString().ToLowerInvariant(),
                SubBrand = smb.SubBrand,
                EnclosureType = smb.EvritraEnclosureType.ToString().ToLowerInvariant(),
                SerialNumber = smb.EvritraSerialNumber
            };

            var memInfo = new List<MemoryInfo>();
            // A null memory list and null entries are skipped. Each SizeInByte must still parse as
            // a long, because a null or non-numeric value throws out of GetMachineInfo and so out
            // of Handle.
            if (smb.Memorys != null)
            {
                foreach (var memory in smb.Memorys)
                {
                    if (memory != null)
                    {
                        memInfo.Add(new MemoryInfo
                        {
                            Type = memory.MemoryType,
                            SerialNumber = memory.SerialNumber,
                            SizeInBytes = long.Parse(memory.SizeInByte)
                        });
                    }
                }
            }

            info.Memories = memInfo;

            var proc = Device.Processor;
            info.Cpu = new CpuInfo
            {
                Name = proc.Name,
                AddressWidth= proc.AddressWidth,
                Type = proc.ProcessorType,
                Vendor = proc.Vendor
            };

            var os = Device.Os;
            info.Os = new OperatingSystemInfo
            {
                Sku = os.OsSku,
                Bitness = os.OsBitness,
                FirstRunDate = os.FirstRunDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                Locale = os.CurrentLocale,
                Geo = os.CurrentGeo,
                Name = os.OsName,
                Version = os.OsFullVersion,
                IsSMode = os.IsSMode
            };

            //Device Specific Information
            info.DeviceSpec = new DeviceSpecInfo
            {
                DeviceName = GetDeviceName(),
                DeviceId = GetDeviceId(),
                ProductId = GetProductId()
            };
            // The top-level DeviceId comes from SMBIOS and is separate from DeviceSpec.DeviceId,
            // which is read from the registry.
            info.DeviceId = smb.EvritraDeviceId;
            // IsGaming is true only when the device tags contain the key System.Profile.Gaming;
            // the tag's value is never inspected.
            info.IsGaming = Device.Tag.DeviceTags.ContainsKey("System.Profile.Gaming");

            return info;
        }

        private static string GetDeviceName()
        {
            return System.Environment.MachineName;
        }

        /// <summary>
        /// Strips the surrounding braces from the MachineId registry value; when QueryValue returns
        /// null, the null-conditional chain returns null.
        /// </summary>
        private static string GetDeviceId()
        {
            return Device.Registry.QueryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\SQMClient", "MachineId", true)?.TrimStart('{').TrimEnd('}');
        }

        private static string GetProductId()
        {
            return Device.Registry.QueryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId", true)?.TrimStart('{').TrimEnd('}');
        }
        #endregion Public methods
    }
}
