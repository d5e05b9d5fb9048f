// Stand-in for Windows.Devices.Usb (WinRT): the USB devices a WinUSB selector names. No USB device is enumerated
// through it here (DeviceInformation.FindAllAsync finds none), so no device is ever opened.
using Windows.Foundation;

namespace Windows.Devices.Usb
{
    public class UsbDevice
    {
        public UsbDeviceDescriptor DeviceDescriptor { get; }

        /// <summary>The selector (AQS) of the devices with this vendor and product id</summary>
        public static string GetDeviceSelector(uint vendorId, uint productId) =>
            "System.Devices.InterfaceClassGuid:=\"{DEE824EF-729B-4A0E-9C14-B7117D33A817}\" AND System.DeviceInterface.WinUsb.UsbVendorId:=" + vendorId
            + " AND System.DeviceInterface.WinUsb.UsbProductId:=" + productId;

        public static IAsyncOperation<UsbDevice> FromIdAsync(string deviceId) => new CompletedOperation<UsbDevice>(null);
    }

    public class UsbDeviceDescriptor
    {
        public uint BcdDeviceRevision { get; }
    }
}
