using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Common.telrevex_util
{
    /// <summary>
    /// Binds a [DllImport] declaration to the same function of a native library loaded from a full path,
    /// so that the library is taken from the program's folder and nowhere else.
    /// </summary>
    public static class RuntimeFullPathDllImport<T> where T : Delegate
    {
        /// <summary>
        /// The function of the library at <paramref name="path"/> named by the DllImport of <paramref name="method"/>,
        /// or null when the library or the function cannot be loaded
        /// </summary>
        public static T CreatePInvokeMethod(string path, T method)
        {
            MethodInfo info = method.Method;
            DllImportAttribute import = (DllImportAttribute)Attribute.GetCustomAttribute(info, typeof(DllImportAttribute));
            string entryPoint = import != null && import.EntryPoint != null ? import.EntryPoint : info.Name;
            IntPtr module = NativeLibrary.LoadLibrary(path);
            if (module == IntPtr.Zero)
            {
                return null;
            }
            IntPtr function = NativeLibrary.GetProcAddress(module, entryPoint);
            if (function == IntPtr.Zero)
            {
                return null;
            }
            return (T)Marshal.GetDelegateForFunctionPointer(function, typeof(T));
        }
    }

    internal static class NativeLibrary
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern IntPtr GetProcAddress(IntPtr module, string name);
    }
}
