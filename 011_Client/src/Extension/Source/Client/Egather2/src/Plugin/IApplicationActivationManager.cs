using System;
using System.Runtime.InteropServices;

namespace Tvsu.Util
{
    /// <summary>
    /// The Windows shell's application activation manager (shobjidl.h), which ApplicationActivationManager implements:
    /// starts a packaged app by its user model id.
    /// </summary>
    [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IApplicationActivationManager
    {
        IntPtr ActivateApplication([In] String appUserModelId, [In] String arguments, [In] ActivateOptions options, [Out] out UInt32 processId);

        IntPtr ActivateForFile([In] String appUserModelId, [In, MarshalAs(UnmanagedType.Interface, IidParameterIndex = 2)] IShellItemArray itemArray, [In] String verb, [Out] out UInt32 processId);

        IntPtr ActivateForProtocol([In] String appUserModelId, [In] IntPtr itemArray, [Out] out UInt32 processId);
    }

    /// <summary>
    /// The Windows shell's array of shell items (shobjidl.h) that ActivateForFile takes; none of its methods is called.
    /// </summary>
    [ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemArray
    {
    }
}
