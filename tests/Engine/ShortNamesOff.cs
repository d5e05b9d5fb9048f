using System;
using Microsoft.Win32;

namespace Program.Tests.Engine
{
    /// <summary>
    /// NtfsDisable8dot3NameCreation = 1 for the test's duration: this machine's file systems have no 8.3 short names, so
    /// PathExpander keeps the long paths (else it asks kernel32's GetShortPathName, Windows-only, and gets none).
    /// </summary>
    sealed class ShortNamesOff : IDisposable
    {
        const string FileSystemKey = @"SYSTEM\CurrentControlSet\Control\FileSystem";

        public ShortNamesOff()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(FileSystemKey))
            {
                key.SetValue("NtfsDisable8dot3NameCreation", 1);
                key.Flush();
            }
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(FileSystemKey, true))
            {
                key.DeleteValue("NtfsDisable8dot3NameCreation", false);
            }
        }
    }
}
