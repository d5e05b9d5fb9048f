/*
 * Keeps the WMI records of the connected dock in step with the shared DockDevice object, using one
 * CrudWMIRepository per record type. UpdateDockWMIInfo is the main path. It makes sure the
 * DockDevice, DockInfo and DockManager classes exist, then rewrites the single DockDevice record
 * and updates or adds the DockInfo record of the current dock. With no dock, it deletes the
 * DockDevice records and clears in-memory dock state instead. DockInfo records are kept per dock
 * id across disconnects, and the ByDockId methods change or reset single fields of an existing
 * record; each method logs its exceptions instead of throwing.
 */
using System;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsu.WMI.Dock;

namespace Tvsu.WMI.Dock
{
    public class DockWMIManager
    {
        private static TvsuLogger _Logger = TvsuLogger.Instance;
        private static DockWMIManager instance = null;

        /// <summary>
        /// Created on first access and shared afterwards.
        /// </summary>
        public static DockWMIManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DockWMIManager();
                }

                return instance;
            }
        }

        /// <summary>
        /// CreateClass leaves existing classes alone, so calling this on every update only costs
        /// the existence checks.
        /// </summary>
        public void CreateDockAllClass()
        {
            CrudWMIRepository<DockDevice> dockDeviceWMI = new CrudWMIRepository<DockDevice>();
            dockDeviceWMI.CreateClass();

            CrudWMIRepository<DockInfo> dockInfoWMI = new CrudWMIRepository<DockInfo>();
            dockInfoWMI.CreateClass();

            CrudWMIRepository<DockManager> dockManagerWMI = new CrudWMIRepository<DockManager>();
            dockManagerWMI.CreateClass();
        }

        /// <summary>
        /// dockId is set only when a dock with a non-empty id is found; otherwise the caller's
        /// value stays as it was.
        /// </summary>
        public void UpdateDockWMIInfo(ref string dockId)
        {
            try
            {
                CreateDockAllClass();

                DockDevice dockDevice = DockDevice.GetInstance();

                if (dockDevice != null && !string.IsNullOrEmpty(dockDevice.DockId))
                {
                    dockId = dockDevice.DockId;
                    bool isExistDockDeviceWMIInfo = false;

                    // Must run before UpdateDockInfoWMIInfo, because it sets the flag telling
                    // whether the stored DockDevice record already belonged to this dock.
                    UpdateDockDeviceWMIInfo(dockDevice, ref isExistDockDeviceWMIInfo);
                    UpdateDockInfoWMIInfo(dockDevice, isExistDockDeviceWMIInfo);
                }
                else
                {
                    // Only DockDevice records are deleted; DockInfo records stay, so a dock's
                    // stored data survives a disconnect.
                    DeleteAllDockDeviceWMIInfo();
                    DockDevice.Clear();
                    USBDevInfo.Instance.Clear();
                }
            }
            catch (Exception ex)
            {
                _Logger.Warning("Update Dock WMI Info exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps at most one DockDevice record. If the first stored record has the same DockId, it
        /// is updated and saved back and the flag is set; otherwise all records are deleted, the
        /// current device is saved, and the flag stays false.
        /// </summary>
        private void UpdateDockDeviceWMIInfo(DockDevice dockDevice, ref bool isExistDockDeviceWMIInfo)
        {
            try
            {
                CrudWMIRepository<DockDevice> dockDeviceWMI = new CrudWMIRepository<DockDevice>();
                var dockDeviceWMIList = dockDeviceWMI.FindAll();

                if (dockDevice != null)
                {                   
                    if (null != dockDeviceWMIList && dockDeviceWMIList.Count > 0 && dockDeviceWMIList[0].DockId == dockDevice.DockId)
                    {
                        isExistDockDeviceWMIInfo = true;

                        // FWVersion only moves forward: System.Version compares each number, so a
                        // stored 1.2.9 is replaced by 1.2.10 but not by 1.2.8 or by an empty
                        // value. Text that System.Version cannot parse, such as a single number,
                        // throws, and the whole update is only logged.
                        if (!string.IsNullOrEmpty(dockDeviceWMIList[0].FWVersion) && !string.IsNullOrEmpty(dockDevice.FWVersion))
                        {
                            System.Version fwVersion = new System.Version(dockDeviceWMIList[0].FWVersion);
                            if (new System.Version(dockDevice.FWVersion) > fwVersion)
                            {
                                dockDeviceWMIList[0].FWVersion = dockDevice.FWVersion;
                            }
                        }
                        else if (string.IsNullOrEmpty(dockDeviceWMIList[0].FWVersion))
                        {
                            dockDeviceWMIList[0].FWVersion = dockDevice.FWVersion;
                        }

                        dockDeviceWMIList[0].MACAddress = dockDevice.MACAddress;
                        dockDeviceWMIList[0].MachineType = dockDevice.MachineType;
                        dockDeviceWMIList[0].SerialNumber = dockDevice.SerialNumber;
                        dockDeviceWMIList[0].AvailableFWVersion = dockDevice.AvailableFWVersion;

                        // Put replaces the stored record with the same DockId in place.
                        var res = dockDeviceWMI.Save(dockDeviceWMIList);
                        _Logger.Info(string.Format("Add DockDevice WMI Info result: {0}, DockId {1}", res, dockDevice.DockId));
                    }
                    else
                    {
                        // Removes any record of a previously seen dock before the current one is
                        // saved.
                        dockDeviceWMI.DeleteAll();
                       
                        var res = dockDeviceWMI.Save(dockDevice);
                        _Logger.Info(string.Format("Add DockDevice WMI Info result: {0}, DockId {1}", res, dockDevice.DockId));
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Warning("Update DockDevice WMI Info exception: " + ex.Message);
            }
        }

        /// <summary>
        /// isExistDockDeviceWMIInfo tells a new or different dock (false) from a repeated update of
        /// the same one (true). The record found by DockId keeps the newer FWVersion and gets a
        /// fresh Date only in the first case; its other stored fields, including those set by the
        /// ByDockId methods, are saved back unchanged.
        /// </summary>
        private void UpdateDockInfoWMIInfo(DockDevice dockDevice, bool isExistDockDeviceWMIInfo)
        {
            try
            {
                if (dockDevice != null)
                {
                    var dockInfo = DockInfo.GetDockInfo(dockDevice);
                    if (dockInfo != null)
                    {
                        CrudWMIRepository<DockInfo> dockInfoWMI = new CrudWMIRepository<DockInfo>();
                        // With no record, FindById gives a blank DockInfo whose DockId is null,
                        // which the check below reads as not found.
                        var dockInfoWMIModel = dockInfoWMI.FindById(dockInfo.DockId);

                        if (!string.IsNullOrEmpty(dockInfoWMIModel?.DockId))
                        {
                            if (!string.IsNullOrEmpty(dockInfoWMIModel.FWVersion) && !string.IsNullOrEmpty(dockInfo.FWVersion))
                            {
                                System.Version fwVersion = new System.Version(dockInfoWMIModel.FWVersion);
                                if (new System.Version(dockInfo.FWVersion) > fwVersion)
                                {
                                    dockInfoWMIModel.FWVersion = dockInfo.FWVersion;
                                }
                            }
                            else if (string.IsNullOrEmpty(dockInfoWMIModel.FWVersion))
                            {
                                dockInfoWMIModel.FWVersion = dockInfo.FWVersion;
                            }

                            if(!isExistDockDeviceWMIInfo)
                            {
                                // Example: a dock seen on two updates in a row keeps the Date of
                                // its first connect; after it is unplugged, which deletes the
                                // DockDevice record, the next connect stamps a new Date.
                                dockInfoWMIModel.Date = dockInfo.Date;
                            }

                            dockInfoWMI.Save(dockInfoWMIModel);
                            _Logger.Info(string.Format("Update DockInfo WMI Info: DockId: {0}", dockDevice.DockId));
                        }
                        else
                        {
                            dockInfoWMI.Save(dockInfo);
                            _Logger.Info(string.Format("Add DockInfo WMI Info: DockId: {0}", dockDevice.DockId));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Warning("Add DockInfo WMI Info exception: " + ex.Message);
            }
        }

        private void DeleteAllDockDeviceWMIInfo()
        {
            try
            {
                CrudWMIRepository<DockDevice> dockDeviceWMI = new CrudWMIRepository<DockDevice>();
                dockDeviceWMI.DeleteAll();

                _Logger.Info("Delete all DockDevice WMI Info");
            }
            catch (Exception ex)
            {
                _Logger.Warning("Delete all DockDevice WMI Info exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Arguments left null keep the stored values; nothing happens when no record has this
        /// DockId.
        /// </summary>
        public void UpdateDockInfoWMIInfoByDockId(string DockId, string lastUpdateOn = null, bool? latestFirmwareFlag = null, string availableFWVersion = null)
        {
            try
            {
                CrudWMIRepository<DockInfo> dockInfoWMI = new CrudWMIRepository<DockInfo>();
                var dockInfoWMIModel = dockInfoWMI.FindById(DockId);

                if (!string.IsNullOrEmpty(dockInfoWMIModel?.DockId))
                {
                    dockInfoWMIModel.LastUpdateOn = lastUpdateOn != null ? lastUpdateOn : dockInfoWMIModel.LastUpdateOn;
                    dockInfoWMIModel.AvailableFWVersion = availableFWVersion != null ? availableFWVersion : dockInfoWMIModel.AvailableFWVersion;
                    // Together these two lines map true to true, false to false and null to the
                    // stored value, so this method never clears the flag;
                    // ResetDockInfoWMIInfoByDockId does that.
                    dockInfoWMIModel.LatestFirmwareFlag = (latestFirmwareFlag == true) ? true : dockInfoWMIModel.LatestFirmwareFlag;
                    dockInfoWMIModel.LatestFirmwareFlag = latestFirmwareFlag == false ? false : dockInfoWMIModel.LatestFirmwareFlag;
                    dockInfoWMI.Save(dockInfoWMIModel);
                }
            }
            catch (Exception ex)
            {
                _Logger.Warning(string.Format("Update DockInfo WMI Info by Dock Id {0} exception {1}:", DockId, ex.Message));
            }
        }

        /// <summary>
        /// Unlike the DockInfo update, a null availableFWVersion is written too, and is stored as
        /// an empty string.
        /// </summary>
        public void UpdateDockDeviceWMIInfoByDockId(string DockId, string availableFWVersion)
        {
            try
            {
                CrudWMIRepository<DockDevice> dockDeviceWMI = new CrudWMIRepository<DockDevice>();
                var dockDeviceWMIModel = dockDeviceWMI.FindById(DockId);

                if (!string.IsNullOrEmpty(dockDeviceWMIModel?.DockId))
                {
                    dockDeviceWMIModel.AvailableFWVersion = availableFWVersion;
                    dockDeviceWMI.Save(dockDeviceWMIModel);
                }
            }
            catch (Exception ex)
            {
                _Logger.Warning(string.Format("Update DockDevice WMI Info by Dock Id {0} exception {1}:", DockId, ex.Message));
            }
        }

        public void ResetDockInfoWMIInfoByDockId(string DockId)
        {
            try
            {
                CrudWMIRepository<DockInfo> dockInfoWMI = new CrudWMIRepository<DockInfo>();
                var dockInfoWMIModel = dockInfoWMI.FindById(DockId);

                if (!string.IsNullOrEmpty(dockInfoWMIModel?.DockId))
                {
                    // These nulls are written as empty strings; on the next read
                    // AvailableFWVersion comes back as "" and LatestFirmwareFlag as null.
                    dockInfoWMIModel.AvailableFWVersion = null;
                    dockInfoWMIModel.LatestFirmwareFlag = null;
                    dockInfoWMI.Save(dockInfoWMIModel);
                }
            }
            catch (Exception ex)
            {
                _Logger.Warning(string.Format("Reset DockInfo WMI Info by Dock Id {0} exception {1}:", DockId, ex.Message));
            }
        }

        /// <summary>
        /// Same reset for the DockDevice record, leaving its other fields as stored.
        /// </summary>
        public void ResetDockDeviceWMIInfoByDockId(string DockId)
        {
            try
            {
                CrudWMIRepository<DockDevice> dockDeviceWMI = new CrudWMIRepository<DockDevice>();
                var dockDeviceWMIModel = dockDeviceWMI.FindById(DockId);

                if (!string.IsNullOrEmpty(dockDeviceWMIModel?.DockId))
                {
                    dockDeviceWMIModel.AvailableFWVersion = null;
                    dockDeviceWMI.Save(dockDeviceWMIModel);
                }
            }
            catch (Exception ex)
            {
                _Logger.Warning(string.Format("Reset DockDevice WMI Info by Dock Id {0} exception {1}:", DockId, ex.Message));
            }
        }
    }
}
