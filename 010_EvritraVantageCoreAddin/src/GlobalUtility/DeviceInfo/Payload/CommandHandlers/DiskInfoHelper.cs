/*
 * Builds a list of physical disks, each with its lettered partitions, from Win32 volume and device
 * queries. GetAllDisks walks the logical drive strings and asks each volume for its first disk
 * extent. It groups that drive's size and free space under a "\\.\PhysicalDriveN" path.
 * GetPhysicalDisksInfo then opens each such path, fills in model, serial number, bus type, size,
 * media type and HDD/SSD kind, and sums the partitions' free space. A drive or disk whose queries
 * throw is skipped, so the list can be shorter than the drive count, or empty.
 */
using Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using Vanara.PInvoke;
using System.IO;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    public static class DiskInfoHelper
    {
        #region Public Method
        public static List<PhysicalDisk> GetPhysicalDisksInfo()
        {
            var physicalDisks = new List<PhysicalDisk>();
            foreach (var pair in GetAllDisks())
            {
                GetDiskInfo(pair, physicalDisks);
            }
            return physicalDisks;
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Opens the physical drive path with read/write access and appends one PhysicalDisk to
        /// phyDisks. If opening the path or any descriptor, geometry or media query throws, the
        /// disk is logged and left out of the list.
        /// </summary>
        private static void GetDiskInfo(KeyValuePair<string, List<Partition>> disk, List<PhysicalDisk> phyDisks)
        {
            try
            {
                using (var handle = Kernel32.CreateFile(
                   disk.Key,
                   Kernel32.FileAccess.FILE_GENERIC_READ | Kernel32.FileAccess.FILE_GENERIC_WRITE,
                   FileShare.Read | FileShare.Write,
                   null,
                   FileMode.Open,
                   FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL,
                   null))
                {
                    var phydisk = new PhysicalDisk()
                    {
                        Manufacturer = string.Empty,
                        Partitions = new List<Partition>()
                    };
                    UpdateDeviceDescriptorInfo(handle, phydisk);
                    phydisk.SizeInBytes = GetSizeInBytes(handle);
                    // GetDiskType branches on the media string that GetDriveType returns, so these
                    // two calls must stay in this order.
                    phydisk.DriveType = GetDriveType(handle);
                    phydisk.DiskType = GetDiskType(handle, phydisk.DriveType);

                    // Available size is the sum of the partitions' free bytes; for example,
                    // partitions with 20 GB and 5 GB free give 25 GB. Space that belongs to no
                    // lettered volume is not counted.
                    long availableSize = 0;

                    foreach (var partiton in disk.Value)
                    {
                        availableSize += partiton.AvaliableSize;
                        phydisk.Partitions.Add(partiton);
                    }
                    phydisk.AvaliableSize = availableSize;

                    phyDisks.Add(phydisk);
                }
            }
            catch
            {
                LogUtil.Logger.Warn("Exception while get physical Disk Info.");
            }
        }

        /// <summary>
        /// Keys are physical drive paths such as \\.\PhysicalDrive0. Values are the partitions
        /// whose volume's first extent lies on that disk, and a disk with both C: and D: collects
        /// both.
        /// </summary>
        private static Dictionary<string, List<Partition>> GetAllDisks()
        {
            var diskMaps = new Dictionary<string, List<Partition>>();

            var driversStrings = Kernel32.GetLogicalDriveStrings();
            foreach (var drive in driversStrings)
            {
                GetDiskPartition(drive, diskMaps);
            }

            return diskMaps;
        }

        /// <summary>
        /// A drive is used only when GetDiskFreeSpaceEx succeeds. Free space is the byte count
        /// available to the caller, which can be less than the total free bytes when quotas apply.
        /// Exceptions from opening the volume or reading its extents are swallowed, so that drive
        /// adds no partition.
        /// </summary>
        private static void GetDiskPartition(string drive, Dictionary<string, List<Partition>> diskMap)
        {
            try
            {
                ulong freeBytesAvailable;
                ulong totalNumberOfBytes;
                ulong totalNumberOfFreeBytes;
                if (Kernel32.GetDiskFreeSpaceEx(drive, out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes))
                {
                    using (var handle = Kernel32.CreateFile(
                    FormatDrivePath(drive),
                    Kernel32.FileAccess.FILE_GENERIC_READ | Kernel32.FileAccess.FILE_GENERIC_WRITE,
                    FileShare.Read | FileShare.Write,
                    null,
                    FileMode.Open,
                    FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL,
                    null))
                    {
                        String key = GetFirstPhysicalDiskHandleForVolume(handle);
                        Partition partition = new Partition()
                        {
                            DriveLetter = drive.Split(':')[0],
                            SizeInBytes = (long)totalNumberOfBytes,
                            AvaliableSize = (long)freeBytesAvailable
                        };

                        if (!diskMap.ContainsKey(key))
                        {
                            diskMap[key] = new List<Partition>();
                        }

                        diskMap[key].Add(partition);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Turns a drive root into a volume device path by adding the \\.\ prefix and cutting at
        /// the last backslash, so "C:\" becomes \\.\C:\ and then \\.\C:.
        /// </summary>
        private static string FormatDrivePath(string drive)
        {
            var formatedDrive = @"\\.\" + drive;
            var index = formatedDrive.LastIndexOf('\\');
            if (index != -1)
            {
                formatedDrive = formatedDrive.Substring(0, index);
            }
            return formatedDrive;
        }

        /// <summary>
        /// Returns the physical drive of the first extent only, so a volume that spans several
        /// disks is filed under its first disk. A failed control call throws the last Win32 error.
        /// </summary>
        private static string GetFirstPhysicalDiskHandleForVolume(HFILE hDevice)
        {
            var diskInfo = new Kernel32.VOLUME_DISK_EXTENTS();
            Win32Error.ThrowLastErrorIfFalse(Kernel32.DeviceIoControl(hDevice, Kernel32.IOControlCode.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, IntPtr.Zero, out diskInfo));
            return $@"\\.\PhysicalDrive{diskInfo.Extents[0].DiskNumber}";
        }

        /// <summary>
        /// Size is the product of the geometry values, for example 1000 cylinders × 255 tracks × 63
        /// sectors × 512 bytes = 8,225,280,000 bytes.
        /// </summary>
        private static long GetSizeInBytes(Kernel32.SafeHFILE hDevice)
        {

            var diskGeometry = new Kernel32.DISK_GEOMETRY();
            Win32Error.ThrowLastErrorIfFalse(Kernel32.DeviceIoControl(hDevice, Kernel32.IOControlCode.IOCTL_DISK_GET_DRIVE_GEOMETRY, IntPtr.Zero, out diskGeometry));
            return diskGeometry.Cylinders * diskGeometry.TracksPerCylinder * diskGeometry.SectorsPerTrack * diskGeometry.BytesPerSector;

        }

        /// <summary>
        /// Sends the property query twice. The first call reads only the header to learn the
        /// descriptor's full size, and the second passes that size so the variable-length
        /// descriptor and its strings can be read. Bus type names lose their "BusType" prefix.
        /// </summary>
        private static void UpdateDeviceDescriptorInfo(Kernel32.SafeHFILE hDevice, PhysicalDisk disk)
        {
            var query = new Kernel32.STORAGE_PROPERTY_QUERY(Kernel32.STORAGE_PROPERTY_ID.StorageDeviceProperty, Kernel32.STORAGE_QUERY_TYPE.PropertyStandardQuery);
            Win32Error.ThrowLastErrorIfFalse(Kernel32.DeviceIoControl<Kernel32.STORAGE_PROPERTY_QUERY, Kernel32.STORAGE_DESCRIPTOR_HEADER>(hDevice, Kernel32.IOControlCode.IOCTL_STORAGE_QUERY_PROPERTY, query, out var devicedescriptor));
            Win32Error.ThrowLastErrorIfFalse(Kernel32.DeviceIoControl<Kernel32.STORAGE_PROPERTY_QUERY, Kernel32.STORAGE_DEVICE_DESCRIPTOR_MGD>(hDevice, Kernel32.IOControlCode.IOCTL_STORAGE_QUERY_PROPERTY, query, out var value, devicedescriptor.Size));
            disk.Model = value.ProductId;
            disk.Serialnumber = value.SerialNumber;
            disk.BusType = value.BusType.ToString().Replace("BusType", string.Empty);
        }

        /// <summary>
        /// Removes "Media" from the media type name, so FixedMedia becomes "Fixed" and
        /// RemovableMedia becomes "Removable", the two strings that GetDiskType tests.
        /// </summary>
        private static string GetDriveType(Kernel32.SafeHFILE hDevice)
        {
            Win32Error.ThrowLastErrorIfFalse(Kernel32.DeviceIoControl(hDevice, Kernel32.IOControlCode.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, IntPtr.Zero, out Kernel32.DISK_GEOMETRY_EX value));
            return value.Geometry.MediaType.ToString().Replace("Media", string.Empty);
        }

        /// <summary>
        /// Fixed disks are classed by the seek-penalty property: a penalty gives "HDD" and none
        /// gives "SSD". Removable media gives "Removable". Any other media type, or a failed query
        /// after logging, gives null.
        /// </summary>
        private static string GetDiskType(Kernel32.SafeHFILE hDevice, string diskDriveType)
        {
            try
            {
                if (diskDriveType == "Fixed")
                {
                    var query = new Kernel32.STORAGE_PROPERTY_QUERY(Kernel32.STORAGE_PROPERTY_ID.StorageDeviceSeekPenaltyProperty, Kernel32.STORAGE_QUERY_TYPE.PropertyStandardQuery);
                    Win32Error.ThrowLastErrorIfFalse(Kernel32.DeviceIoControl<Kernel32.STORAGE_PROPERTY_QUERY, Kernel32.DEVICE_SEEK_PENALTY_DESCRIPTOR>(hDevice, Kernel32.IOControlCode.IOCTL_STORAGE_QUERY_PROPERTY, query, out var devicedescriptor));
                    return devicedescriptor.IncursSeekPenalty ? "HDD" : "SSD";
                }
                else if (diskDriveType == "Removable")
                {
                    return "Removable";
                }
            }
            catch (Exception ex)
            {
               LogUtil.Logger.Error("Failed to get disk type, exception:"+ex.Message);
            }

            return null;
        }
        #endregion
    }
}
